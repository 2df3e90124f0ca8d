/*
 * Holds a snapshot of one local element. Read builds the snapshot by probing the file system and
 * choosing the matching kind. All values are fixed at construction, so the snapshot does not
 * follow later changes on disk.
 */
using IBardCommon.Paths;
using System;
using System.IO;

namespace IBardCoreStructure.FunctionalSubsystems.WorkingCopies
{
    /// <summary>
    /// A file (or a missing element) of the local file system as it was when read.
    /// </summary>
    public class LocalFSInfo : IFSInfo
    {
        public LocalFSInfo(IBardLocalPath localPath, LocalElementStatus status, DateTime lastWriteTime)
        {
            LocalPath = localPath;
            Status = status;
            LastWriteTime = lastWriteTime;
        }

        public IBardLocalPath LocalPath { get; private set; }
        public LocalElementStatus Status { get; private set; }
        public DateTime LastWriteTime { get; private set; }

        public static IFSInfo Read(IBardLocalPath localPath)
        {
            // Directories are tested before files. A path that is neither gets NotExists, with
            // DateTime.MinValue as its write time.
            if (Directory.Exists(localPath.FullPath))
            {
                // Returns the directory subtype, so callers can cast the result to
                // IFSDirectoryInfo to list its children.
                return new LocalFSDirectoryInfo(localPath, Directory.GetLastWriteTime(localPath.FullPath));
            }
            if (File.Exists(localPath.FullPath))
            {
                return new LocalFSInfo(localPath, LocalElementStatus.File, File.GetLastWriteTime(localPath.FullPath));
            }
            return new LocalFSInfo(localPath, LocalElementStatus.NotExists, DateTime.MinValue);
        }
    }
}
