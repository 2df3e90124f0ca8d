/*
 * Wraps a synchronization database, passing path queries straight through and handing out
 * disposable locks from one shared ResourceRegistry. The walker, download and upload locks
 * register different node kinds for the remote path. AcquireSubtreeOperationLock takes a subtree
 * lock and wraps it in the nested handle class. That handle runs move, rename, delete, create and
 * restore operations against the database for its own remote path. Disposing the handle releases
 * only the subtree lock.
 */
using System;
using IBardCommon.Paths;
using IBardCoreStructure;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using IBardCoreStructure.RemoteCommunication;


namespace ZaldaVia.SynchronizationDatabaseWrapper
{
    /// <summary>
    /// A class managing access to the the synchronization database. It serializes access
    /// to handles of the database. If multiple clients of the database ask it to 'use' a given local
    /// or remote path, only one client gets an exclusive right to do so. Another client would wait in 
    /// that case, until the first one ends 'usage' period. Whenever a handle is given out, the caller 
    /// of this class takes care of releasing it.
    /// </summary>
    public class SynchronizationDatabaseHandlesManager : ISynchronizationDatabaseHandlesManager
    {
        private readonly ISynchronizationDatabase synchronizationDB;
        private readonly ResourceRegistry subtreeLocksManager = 
            new ResourceRegistry();
        private readonly object subtreeLockManagerEnterLock = new Object();

        public SynchronizationDatabaseHandlesManager(ISynchronizationDatabase synchronizationDatabase)
        {
            synchronizationDB = synchronizationDatabase;
        }

        public IBardLocalPath GetLocalPath(IBardVisualRemotePath remotePath)
        {
            return synchronizationDB.GetLocalPath(remotePath);
        }
        

        public bool RemotePathExistsAndIsSynchronized(IBardVisualRemotePath remotePath)
        {
            // A path unknown to the database yields null and so false; a known element counts only
            // when its status is Synchronized.
            ISynchronizedElement element = synchronizationDB.GetElementData(remotePath);
            return element != null && element.Status == SynchronizationStatus.Synchronized;
        }

        public ISynchronizationDatabaseSubtreeHandle AcquireSubtreeOperationLock(IBardVisualRemotePath remotePath)
        {
            // The lock is taken before the handle is built, so the returned handle already owns it
            // and releases it in Dispose.
            IDisposable handle = SubtreeLock.LockSubtree(subtreeLocksManager, remotePath);
            return new SynchronizationDatabaseExclusivePath(synchronizationDB, handle, remotePath);
        }

        public IDisposable AcquireSynchronizationWalkerElementLock(IBardVisualRemotePath remotePath)
        {
            // The three element, download and upload lock methods differ only in the node kind
            // registered for the path; disposing the returned object is how the caller releases
            // it.
            return subtreeLocksManager.Register(new SynchronizedNode(remotePath));
        }

        public IDisposable AcquireDownloadTransferLock(IBardVisualRemotePath remotePath)
        {
            return subtreeLocksManager.Register(new FolderNode(remotePath));
        }

        public IDisposable AcquireUploadTransferLock(IBardVisualRemotePath remotePath)
        {
            return subtreeLocksManager.Register(new RootNode(remotePath));
        }



        /// <summary>
        /// MarshalByRefObject lets the handle be used by reference across application domain
        /// boundaries.
        /// </summary>
        private sealed class SynchronizationDatabaseExclusivePath : MarshalByRefObject, ISynchronizationDatabaseSubtreeHandle, IDisposable
        {
            private readonly IDisposable subtreeLock;
            private readonly ISynchronizationDatabase database;
            private readonly IBardVisualRemotePath path;

            public SynchronizationDatabaseExclusivePath(ISynchronizationDatabase database, IDisposable subtreeLock, IBardVisualRemotePath path)
            {
                this.subtreeLock = subtreeLock;
                this.database = database;
                this.path = path;
            }

            #region ISynchronizationDatabaseSubtreeHandle Members

            public void MoveTo(ISynchronizationDatabaseSubtreeHandle other)
            {
                SynchronizationDatabaseExclusivePath castedPathToMove = other as SynchronizationDatabaseExclusivePath;
                // The target must be a handle of this same class over the same database instance,
                // compared by reference; otherwise the move is refused with
                // InvalidOperationException.
                if(castedPathToMove == null || castedPathToMove.database != database)
                {
                    throw new InvalidOperationException(Language.Resource.LFS_IncompatibleElement);
                }
                database.MoveSynchronizedFiles(RemotePath, other.RemotePath);
            }
            /// <summary>
            /// Skips the target-handle check and takes a bare path, so this handle holds no lock on
            /// the destination.
            /// </summary>
            public void MoveToWithoutTargetLock(IBardVisualRemotePath newPath)
            {
                database.MoveSynchronizedFiles(RemotePath, newPath);
            }
            /// <summary>
            /// Without a local path the rename uses the unsynchronized variant; the overload below
            /// renames synchronized files to the given local path.
            /// </summary>
            public void RenameTo(ISynchronizationDatabaseSubtreeHandle other)
            {
                 database.RenameUnsynchronizedFiles(RemotePath, other.RemotePath);
            }
            public void RenameTo(ISynchronizationDatabaseSubtreeHandle other , IBardLocalPath otherLocalPath)
            {
                database.RenameSynchronizedFiles(RemotePath, other.RemotePath, otherLocalPath);
            }
            public void DeleteIfExists()
            {
                // The write lock covers the whole check-and-update, and using releases it even on
                // the early return.
                using (IDatabaseLock writeLock = database.GetDatabaseWriteLock(true))
                {
                    if (database.FileExistsInDatabase(RemotePath) || database.FolderExistsInDatabase(RemotePath))
                    {
                        ISynchronizationRoot info = database.FindParentRootNode(RemotePath);
                        // A path inside a two-way synchronized root is left untouched.
                        if (info.TwoWaySync)
                        {
                            return;
                        }
                        //When deleting a root -> remove it from synchronization
                        if (info.TargetRemotePath == RemotePath)
                        {
                            database.RemoveFromSynchronization(info.LocalPath, writeLock);
                        }
                        else
                        {
                            //Unsynchronize local files to ensure their removal from the database
                            database.SetMinimalModificationDateForSubtree(RemotePath, writeLock);
                        }
                    }
                    else
                    {

                        // The path itself is not in the database, so each synchronization root
                        // listed as its child is removed from synchronization instead.
                        foreach(ISynchronizationRoot root in database.GetSynchronizationRootChildren(RemotePath))
                        {
                            database.RemoveFromSynchronization(root.LocalPath , writeLock);
                        }
                    }
                }
            }

            public void Create(IBardLocalPath localPath, IFSInfo fsInfo, RemoteFileDescription description, bool twoWaySync, long? actualFilesize, long? actualDateModified, int? saveDataPosition, Boolean useVSS = false)
            {
                // Registered as a root with status Cancelled and DateTime.MinValue as the transfer
                // time; the other arguments pass through unchanged.
                database.AddToSynchronizationAsRoot(localPath, RemotePath, fsInfo, description, twoWaySync, LastTransferStatus.Cancelled, DateTime.MinValue, actualFilesize, actualDateModified, saveDataPosition, useVSS);
            }

            public IBardVisualRemotePath RemotePath
            {
                [System.Diagnostics.DebuggerStepThrough]
                get { return path; }
            }

            #endregion
        
            public void Dispose()
            {
                // Releases only the subtree lock; the database itself is not disposed here.
                subtreeLock.Dispose();
            }

            public void RestoreSynchronizationTo(IBardLocalPath localPath , ISynchronizationRoot newRoot)
            {
                // The new remote path is computed by TransformDescendants from this handle's
                // remote path, the new root's local path and localPath, before the existence
                // check.
                IBardVisualRemotePath newRemotePath = PathUtils.TransformDescendants(RemotePath, newRoot.LocalPath, localPath);

                ISynchronizedElement element;
                // A missing element for localPath throws before any change; otherwise the ignored
                // element is switched back on with status Cancelled and DateTime.MinValue.
                if (!database.TryGetElementData(localPath , out element))
                {
                    throw new InvalidOperationException(Language.Resource.LFS_ElementDoesNotExists);
                }
                database.TurnOnSynchronizationOnIgnoredElement(localPath, newRemotePath, LastTransferStatus.Cancelled, DateTime.MinValue);
            }
        }
    }
    
}
