/*
 * Creates the directory at path only when it is not already there.
 */
using System.IO;

namespace Utils
{
    public static class FileUtils
    {
        public static void CreateDirectoryIfNotExists(string path)
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }
    }
}
