/*
 * Refers to an element of the cached remote tree by its internal path and answers every call from
 * the manager at the time of the call. The handle holds no element itself. Close only marks the
 * handle closed: later calls that check it throw ObjectDisposedException, while GetInternalPath
 * keeps working. GetContents and Accept reach the closed check through GetElement.
 */
using CFS.Facades;
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem.Exceptions;
using IBardRemoteActions.Utils;
using System;

namespace IBardCoreStructure.FunctionalSubsystems.CachedFileSystem
{
    /// <summary>
    /// An open element of the cached remote tree, by its internal path; each call answers from the cache as it is then.
    /// </summary>
    internal class FileSystemHandle : IFileSystemHandle
    {
        private readonly FileSystemHandlesManager manager;
        private readonly InternalPath idPath;
        /// <summary>
        /// volatile makes a Close on one thread visible to calls on other threads; calls that have
        /// already passed the check still finish.
        /// </summary>
        private volatile bool closed;

        public FileSystemHandle(FileSystemHandlesManager manager, InternalPath idPath)
        {
            this.manager = manager;
            this.idPath = idPath;
        }

        public IFileSystemElement GetElement(RefreshPriority priority = RefreshPriority.ElementsOnly)
        {
            CheckOpen();
            return manager.GetElement(idPath);
        }

        public IDirectory GetContents()
        {
            // Anything that is not an IDirectory, including a null element, gets this exception
            // with no inner exception.
            var directory = GetElement() as IDirectory;
            if (directory == null)
            {
                throw new CannotRetrieveFolderDataException("Not a folder: " + idPath, null);
            }
            return directory;
        }

        public IBardVisualRemotePath GetRemotePath()
        {
            CheckOpen();
            return manager.GetRemotePath(idPath);
        }

        public InternalPath GetInternalPath()
        {
            // This does not check whether the handle is open, so the path is still available after
            // Close.
            return idPath;
        }

        public void Refresh(RefreshPriority priority)
        {
            CheckOpen();
            manager.Refresh(idPath);
        }

        public void Accept(FSEVisitor visitor)
        {
            IFileSystemElement element = GetElement();
            var directory = element as IDirectory;
            if (directory != null)
            {
                visitor.Visit(directory);
            }
            else
            {
                // Anything that is not a folder is cast to IFile; an element of neither kind
                // throws InvalidCastException.
                visitor.Visit((IFile)element);
            }
        }

        public void Close()
        {
            // Close releases nothing and can be called any number of times; Dispose does the same.
            closed = true;
        }

        public void Dispose()
        {
            Close();
        }

        private void CheckOpen()
        {
            if (closed)
            {
                throw new ObjectDisposedException("FileSystemHandle " + idPath);
            }
        }
    }
}
