/*
 * Represents a local folder that lists its direct children from the file system on each call and
 * wraps each one as a LocalFSInfo or a nested LocalFSDirectoryInfo. Both listings sort paths
 * ordinally, so repeated calls give the same order, and a folder missing at call time yields an
 * empty array instead of an exception.
 */
using IBardCommon.Paths;
using System;
using System.IO;
using System.Linq;

namespace IBardCoreStructure.FunctionalSubsystems.WorkingCopies
{
    /// <summary>
    /// A folder of the local file system; its files and subfolders are read when asked for.
    /// </summary>
    public class LocalFSDirectoryInfo : LocalFSInfo, IFSDirectoryInfo
    {
        public LocalFSDirectoryInfo(IBardLocalPath localPath, DateTime lastWriteTime)
            : base(localPath, LocalElementStatus.Directory, lastWriteTime)
        {
        }

        public string Name
        {
            get
            {
                string name = LocalPath.GetFileName();
                // When the path gives a null or empty file name, the full path is returned as the
                // name instead.
                return string.IsNullOrEmpty(name) ? LocalPath.FullPath : name;
            }
        }

        public IFSInfo[] GetFiles()
        {
            // Directory.GetFiles throws DirectoryNotFoundException for a missing folder, so this
            // check turns that case into an empty result.
            if (!Directory.Exists(LocalPath.FullPath))
            {
                return new IFSInfo[0];
            }
            // The ordinal sort is case-sensitive and ignores culture, so "B.txt" (66) sorts before
            // "a.txt" (97). Each file's write time is read by its own File.GetLastWriteTime call.
            return Directory.GetFiles(LocalPath.FullPath)
                .OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => (IFSInfo)new LocalFSInfo(IBardLocalPath.Wrap(f), LocalElementStatus.File, File.GetLastWriteTime(f)))
                .ToArray();
        }

        public IFSDirectoryInfo[] GetDirectories()
        {
            if (!Directory.Exists(LocalPath.FullPath))
            {
                return new IFSDirectoryInfo[0];
            }
            // The same ordinal ordering applies here, and each subfolder's write time is read by
            // its own Directory.GetLastWriteTime call.
            return Directory.GetDirectories(LocalPath.FullPath)
                .OrderBy(d => d, StringComparer.Ordinal)
                .Select(d => (IFSDirectoryInfo)new LocalFSDirectoryInfo(IBardLocalPath.Wrap(d), Directory.GetLastWriteTime(d)))
                .ToArray();
        }
    }
}
