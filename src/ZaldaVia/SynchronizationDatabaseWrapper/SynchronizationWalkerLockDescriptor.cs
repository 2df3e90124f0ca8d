/*
 * Lock held by a synchronization walk over a remote path. A new walker lock is refused by an
 * existing lock of any of the four types whose path matches under the relation given for that
 * type. Waiting locks subscribe to its Disposed event to learn when the walk ends. Dispose raises
 * that event only when the dispose controller reports the first call.
 */
using System;
using IBardCommon.Paths;
using Utils;

namespace ZaldaVia.SynchronizationDatabaseWrapper
{
    class SynchronizationWalkerLockDescriptor : LockDescriptor
    {
        public event EventHandler<DisposedEventArgs> Disposed
        {
            add { _disposed.AddHandler(value); }
            remove { _disposed.RemoveHandler(value); }
        }

        protected virtual void OnDisposed(DisposedEventArgs e
            )
        {
            _disposed.Raise(this, e);
        }

        /// <summary>
        /// Dispose runs its body and raises Disposed only when CheckFirstTime returns true, even if
        /// several threads dispose.
        /// </summary>
        ThreadSafeDisposeController _disposeController = new ThreadSafeDisposeController();
        /// <summary>
        /// Backs the Disposed event; WaitingLockDescriptor adds and removes its handler here while
        /// other threads may raise the event.
        /// </summary>
        ThreadSafeEventWrapper<DisposedEventArgs> _disposed = new ThreadSafeEventWrapper<DisposedEventArgs>();

        public class DisposedEventArgs : EventArgs
        {
            public DisposedEventArgs() {}
        }

        public SynchronizationWalkerLockDescriptor(IBardVisualRemotePath remotePath) : base(remotePath) {}

        public override bool InvokeBlockadeCheck(ILockDescriptor newLock)
        {
            return newLock.CheckBlockedBy(this);
        }

        public override bool CheckBlockedBy(SynchronizationWalkerLockDescriptor synchronizationWalkerLockDescriptor)
        {
            return IsPathRelatedTo(synchronizationWalkerLockDescriptor, Ancestry.Prefix);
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
            if (_disposeController.CheckFirstTime())
            {
                base.Dispose();
                // Raised after the base cleanup; handlers in waiting locks decrement their blocker
                // counts and may wake a thread in WaitForBlockers.
                OnDisposed(new DisposedEventArgs());
            }
        }
    }
}
