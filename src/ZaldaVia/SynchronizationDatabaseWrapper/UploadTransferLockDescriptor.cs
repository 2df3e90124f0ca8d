/*
 * Lock for an upload on a remote path. A new upload lock is refused by user operation locks
 * matching under Ancestry.PrefixInBoth, and by download or upload locks matching under
 * Ancestry.Prefix. A related walker lock never refuses it; instead the walker is counted as a
 * blocker through WaitingLockDescriptor.
 */
using IBardCommon.Paths;

namespace ZaldaVia.SynchronizationDatabaseWrapper
{
    class UploadTransferLockDescriptor : WaitingLockDescriptor
    {
        public UploadTransferLockDescriptor(IBardVisualRemotePath remotePath) : base(remotePath)
        {
        }

        public override bool InvokeBlockadeCheck(ILockDescriptor newLock)
        {
            return newLock.CheckBlockedBy(this);
        }

        public override bool CheckBlockedBy(SynchronizationWalkerLockDescriptor synchronizationWalkerLockDescriptor)
        {
            // A walker on a related path is recorded as something to wait for rather than as a
            // conflict, so this check never fails acquisition.
            if (IsPathRelatedTo(synchronizationWalkerLockDescriptor, Ancestry.Prefix))
            {
                MonitorBlocker(synchronizationWalkerLockDescriptor);
            }

            return false;
        }

        public override bool CheckBlockedBy(UserOperationLockDescriptor operationLockDescriptor)
        {
            return IsPathRelatedTo(operationLockDescriptor, Ancestry.PrefixInBoth);
        }

        public override bool CheckBlockedBy(DownloadTransferLockDescriptor downloadTransferLockDescriptor)
        {
            return IsPathRelatedTo(downloadTransferLockDescriptor, Ancestry.Prefix);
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
