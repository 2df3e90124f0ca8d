/*
 * Describes a lock held on a remote path that can be disposed and can test whether it conflicts
 * with another lock.
 */
using System;
using IBardCommon.Paths;

namespace ZaldaVia.SynchronizationDatabaseWrapper
{
    interface ILockDescriptor: IDisposable
    {
        IBardVisualRemotePath Path { get; }
        /// <summary>
        /// Takes any descriptor, while the CheckBlockedBy overloads take each concrete lock kind,
        /// so a conflict test can depend on both kinds.
        /// </summary>
        Boolean InvokeBlockadeCheck(ILockDescriptor newLock);
        bool CheckBlockedBy(SynchronizationWalkerLockDescriptor blockingLockDescriptor);
        bool CheckBlockedBy(UserOperationLockDescriptor operationLockDescriptor);
        bool CheckBlockedBy(DownloadTransferLockDescriptor downloadTransferLockDescriptor);
        bool CheckBlockedBy(UploadTransferLockDescriptor uploadTransferLockDescriptor);
    }
}
