/*
 * Implements ISourceConnection on System.IO and keeps no state except a disposed flag. Every
 * public method reaches CheckNotDisposed, either directly or through GetInfo, so any call after
 * Dispose throws ObjectDisposedException. Queries build LocalFSInfo snapshots. Listings build a
 * throwaway LocalFSDirectoryInfo with a placeholder time only to reuse its enumeration.
 */
using IBardCommon.Paths;
using System;
using System.IO;

namespace IBardCoreStructure.FunctionalSubsystems.WorkingCopies
{
    /// <summary>
    /// A connection to a source on the local file system (a network location is reached by its path as well).
    /// </summary>
    public class LocalSourceConnection : ISourceConnection
    {
        private bool disposed;

        public IFSInfo GetInfo(IBardLocalPath localPath)
        {
            CheckNotDisposed();
            return LocalFSInfo.Read(localPath);
        }

        public LocalElementStatus GetStatus(IBardLocalPath localPath)
        {
            return GetInfo(localPath).Status;
        }

        public bool Exists(IBardLocalPath localPath)
        {
            return GetStatus(localPath) != LocalElementStatus.NotExists;
        }

        public void Delete(IBardLocalPath localPath)
        {
            CheckNotDisposed();
            // Folders are deleted recursively, with all their contents. A path that is neither a
            // folder nor a file is skipped without error.
            if (Directory.Exists(localPath.FullPath))
            {
                Directory.Delete(localPath.FullPath, true);
            }
            else if (File.Exists(localPath.FullPath))
            {
                // Resetting the attributes to Normal first lets File.Delete remove a read-only
                // file, which it otherwise refuses with UnauthorizedAccessException.
                File.SetAttributes(localPath.FullPath, FileAttributes.Normal);
                File.Delete(localPath.FullPath);
            }
        }

        public void Move(IBardLocalPath from, IBardLocalPath to)
        {
            CheckNotDisposed();
            // Anything that is not an existing directory goes to File.Move, so a missing source
            // surfaces as whatever exception File.Move throws.
            if (Directory.Exists(from.FullPath))
            {
                Directory.Move(from.FullPath, to.FullPath);
            }
            else
            {
                File.Move(from.FullPath, to.FullPath);
            }
        }

        public IFSInfo[] GetFiles(IBardLocalPath directory)
        {
            CheckNotDisposed();
            // The MinValue time is never read here; only the path matters for the listing.
            return new LocalFSDirectoryInfo(directory, DateTime.MinValue).GetFiles();
        }

        public IFSDirectoryInfo[] GetDirectories(IBardLocalPath directory)
        {
            CheckNotDisposed();
            return new LocalFSDirectoryInfo(directory, DateTime.MinValue).GetDirectories();
        }

        public void Dispose()
        {
            // Dispose only sets the flag. There is nothing to release, and calling it twice has no
            // further effect.
            disposed = true;
        }

        private void CheckNotDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }
    }
}
