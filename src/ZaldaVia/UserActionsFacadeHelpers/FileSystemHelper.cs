/*
 * Groups helper operations for user actions over four required services. These cover queries about
 * synchronization state, conversion between internal ids and file system handles, paired
 * acquisition of subtree operation locks, and running one remote action per rsync session. The
 * helper keeps no state beyond the injected services. The lock methods work as a pair:
 * AcquireTwoSynchronizationLocks takes the locks in argument order and leaves none held if the
 * second fails, and ReleaseTwoSynchronizationLocks releases whatever handles were obtained.
 */
using System;
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.HighLevelLogic;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.RSync;
using Utils;

namespace ZaldaVia.UserActionsFacadeHelpers
{
    class FileSystemHelper
    {
        private readonly IRemoteDataProvider _webServices;
        private readonly ISynchronizationDatabaseHandlesManager _synchronizationDatabase;
        private readonly IUserQueriesFacade _queriesFacade;
        private readonly IRSyncConnector _rsyncConnector;

        /// <summary>
        /// Every dependency is required; a null argument throws ArgumentNullException before any
        /// field is set.
        /// </summary>
        public FileSystemHelper(IRemoteDataProvider webServices,
            ISynchronizationDatabaseHandlesManager synchronizationDatabase,
            IUserQueriesFacade queriesFacade, IRSyncConnector rsyncConnector)
        {
            if (webServices == null)
                throw new ArgumentNullException(nameof(webServices));
            if (synchronizationDatabase == null)
                throw new ArgumentNullException(nameof(synchronizationDatabase));
            if (queriesFacade == null)
                throw new ArgumentNullException(nameof(queriesFacade));
            if (rsyncConnector == null)
                throw new ArgumentNullException(nameof(rsyncConnector));

            _webServices = webServices;
            _synchronizationDatabase = synchronizationDatabase;
            _queriesFacade = queriesFacade;
            _rsyncConnector = rsyncConnector;
        }

        public bool HasSynchronizedDescendant(IBardVisualRemotePath remotePath)
        {
            // Answered by the remote data provider, not from the local synchronization database.
            return _webServices.HasSynchronizedDescendant(remotePath);
        }

        public bool IsLocallyParent(IBardVisualRemotePath supposedParentFolderRemotePath,
            IBardVisualRemotePath supposedChildElementRemotePath)
        {
            // Both remote paths are mapped to local paths through the synchronization database.
            // The result is whether the child's local parent equals the mapped parent path.
            IBardLocalPath localParent = _synchronizationDatabase.GetLocalPath(supposedParentFolderRemotePath);
            IBardLocalPath localChild = _synchronizationDatabase.GetLocalPath(supposedChildElementRemotePath);
            return localChild.GetParent() == localParent;
        }

        public bool IsInSynchronizationTree(IFileSystemHandle parentDirectoryHandle, ulong checkedChildInternalId)
        {
            var parent = parentDirectoryHandle.GetContents();
            // Looks the child up by its internal id among the parent's current contents and
            // reports that child's synchronization flag.
            var checkedChild = parent.GetChildIfExists(checkedChildInternalId);
            return checkedChild.IsSynchronized;
        }

        public bool IsInSynchronizationTree(IFileSystemHandle checkedDirectoryHandle)
        {
            var checkedDirectory = checkedDirectoryHandle.GetContents();
            return checkedDirectory.IsSynchronized;
        }

        public IFileSystemHandle ObtainParentHandle(InternalPath remoteIdPath)
        {
            // The parent handle comes from the parent of the internal id path, resolved through
            // the queries facade.
            return _queriesFacade.ObtainFileSystemHandle(remoteIdPath.GetParent());
        }

        public IFileSystemHandle ObtainChildHandle(IFileSystemHandle parentDirectoryHandle, ulong childInternalId)
        {
            // Builds the child's internal path by appending its id to the parent's internal path,
            // then resolves it to a handle.
            return _queriesFacade.ObtainFileSystemHandle(parentDirectoryHandle.GetInternalPath().Combine(childInternalId));
        }

        public void AcquireTwoSynchronizationLocks(IBardVisualRemotePath firstPath, IBardVisualRemotePath secondPath,
            out ISynchronizationDatabaseSubtreeHandle firstHandle,
            out ISynchronizationDatabaseSubtreeHandle secondHandle,
            ILoggedUserContext loggedUserContext)
        {
            // The first lock is taken before the second. If taking it throws, nothing is held. If
            // the second then fails, the first is released, so the caller is never left holding
            // one lock.
            firstHandle = _synchronizationDatabase.AcquireSubtreeOperationLock(firstPath);

            try
            {
                secondHandle = _synchronizationDatabase.AcquireSubtreeOperationLock(secondPath);
            }
            catch (Exception e)
            {
                // The failure is logged, the first handle is disposed, and the original exception
                // is rethrown unchanged.
                Logger.WriteException(loggedUserContext, e);
                firstHandle.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Accepts null for either handle, so it can run after a partial acquisition; handle1 is
        /// released before handle2.
        /// </summary>
        public static void ReleaseTwoSynchronizationLocks(ISynchronizationDatabaseSubtreeHandle handle1, ISynchronizationDatabaseSubtreeHandle handle2)
        {
            if (handle1 != null)
                handle1.Dispose();
            if (handle2 != null)
                handle2.Dispose();
        }

        public void PerformRemoteAction(IRemoteAction remoteAction)
        {
            // Each action gets its own session, which is disposed when the action finishes or
            // throws.
            using (var singleActionSession = _rsyncConnector.CreateSingleActionSession())
            {
                singleActionSession.PerformAction(remoteAction);
            }
        }
    }
}
