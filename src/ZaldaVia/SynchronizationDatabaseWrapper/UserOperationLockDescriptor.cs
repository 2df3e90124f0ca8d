/*
 * Lock for a user operation on a remote path, created only through TryAcquireOn because the
 * constructor is private. TryAcquireOn asks the manager for the lock. If the lock is refused, it
 * throws SynchronizationSubtreeIsLockedException naming the conflicting path. Otherwise it waits
 * for related walker locks to end and then returns the release handle. The first lock found to
 * block it is kept in BlockingLock for that exception.
 */
using System;
using IBardCommon.Paths;
using IBardCoreStructure.HighLevelLogic.Exceptions;

namespace ZaldaVia.SynchronizationDatabaseWrapper
{
    class UserOperationLockDescriptor : WaitingLockDescriptor
    {
        private UserOperationLockDescriptor(IBardVisualRemotePath remotePath) : base(remotePath)
        {
        }

        public static IDisposable TryAcquireOn(VirtualFilesystemLocksManager treeLocksManager, 
            IBardVisualRemotePath remotePath)
        {
            var newLock = new UserOperationLockDescriptor(remotePath);

            var lockReleaser = treeLocksManager.TryAcquireLock(newLock);
            // Null means an existing lock blocked it; the manager has already disposed newLock,
            // but BlockingLock was set during the check and can still be read.
            if (lockReleaser == null)
            {
                throw new SynchronizationSubtreeIsLockedException(remotePath, newLock.BlockingLock.Path);
            }

            // Runs after TryAcquireLock has left the manager's list lock, so waiting here for
            // walkers does not hold up other acquisitions.
            newLock.WaitForBlockers();
            return lockReleaser;
        }

        public LockDescriptor BlockingLock { get; private set; }

        /// <summary>
        /// Hides the base method inside this class, so every overload that calls it records the
        /// first related lock as BlockingLock. The walker overload calls base.IsPathRelatedTo
        /// directly, so a walker is never recorded.
        /// </summary>
        private bool IsPathRelatedTo(LockDescriptor otherLock, Ancestry checkedRelation)
        {
            bool isPathRelatedTo = base.IsPathRelatedTo(otherLock, checkedRelation);
            if (isPathRelatedTo && BlockingLock == null)
            {
                BlockingLock = otherLock;
            }
            return isPathRelatedTo;
        }

        public override bool InvokeBlockadeCheck(ILockDescriptor newLock)
        {
            return newLock.CheckBlockedBy(this);
        }

        public override bool CheckBlockedBy(SynchronizationWalkerLockDescriptor synchronizationWalkerLockDescriptor)
        {
            // Walkers on the same or a related path never refuse a user operation; they are
            // counted as blockers and awaited in TryAcquireOn.
            if (base.IsPathRelatedTo(synchronizationWalkerLockDescriptor, Ancestry.SamePath | Ancestry.Prefix))
            {
                MonitorBlocker(synchronizationWalkerLockDescriptor);
            }

            return false;
        }

        public override bool CheckBlockedBy(UserOperationLockDescriptor operationLockDescriptor)
        {
            // Two user operations conflict when their paths match under SamePath, Prefix or
            // Suffix.
            return IsPathRelatedTo(operationLockDescriptor, Ancestry.SamePath | Ancestry.Prefix | Ancestry.Suffix);
        }

        public override bool CheckBlockedBy(DownloadTransferLockDescriptor downloadTransferLockDescriptor)
        {
            return IsPathRelatedTo(downloadTransferLockDescriptor, Ancestry.SamePath | Ancestry.Prefix);
        }

        public override bool CheckBlockedBy(UploadTransferLockDescriptor uploadTransferLockDescriptor)
        {
            return IsPathRelatedTo(uploadTransferLockDescriptor, Ancestry.SamePath | Ancestry.Prefix);
        }

        public override void Dispose()
        {
            base.Dispose();
        }
    }
}
