using System;

namespace Utils
{
    public static class FileUtils
    {
        public static void CreateDirectoryIfNotExists(string path) { throw new NotImplementedException(); }
    }
}
