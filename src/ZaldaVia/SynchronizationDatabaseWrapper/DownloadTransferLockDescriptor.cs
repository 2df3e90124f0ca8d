/*
 * Describes a lock taken for a download on one remote path, and decides by double dispatch whether
 * a new download lock is refused by a lock that is already held. It is never refused by
 * synchronization walker locks or by other download locks. It is refused by user operation locks
 * whose path matches under Ancestry.PrefixInBoth, and by upload locks whose path matches under
 * Ancestry.Prefix.
 */
using IBardCommon.Paths;

namespace ZaldaVia.SynchronizationDatabaseWrapper
{
    class DownloadTransferLockDescriptor : LockDescriptor
    {
        public DownloadTransferLockDescriptor(IBardVisualRemotePath remotePath) : base(remotePath) {}

        /// <summary>
        /// Called on an existing lock; the new lock's overload for this type answers whether
        /// newLock is blocked by this download lock.
        /// </summary>
        public override bool InvokeBlockadeCheck(ILockDescriptor newLock)
        {
            return newLock.CheckBlockedBy(this);
        }

        public override bool CheckBlockedBy(SynchronizationWalkerLockDescriptor synchronizationWalkerLockDescriptor)
        {
            return false;
        }

        public override bool CheckBlockedBy(UserOperationLockDescriptor operationLockDescriptor)
        {
            return IsPathRelatedTo(operationLockDescriptor, Ancestry.PrefixInBoth);
        }

        public override bool CheckBlockedBy(DownloadTransferLockDescriptor downloadTransferLockDescriptor)
        {
            return false;
        }

        public override bool CheckBlockedBy(UploadTransferLockDescriptor uploadTransferLockDescriptor)
        {
            return IsPathRelatedTo(uploadTransferLockDescriptor, Ancestry.Prefix);
        }

        public override void Dispose()
        {
            base.Dispose();
        }
    }
}
