/*
 * Base for path locks. Each descriptor holds one remote path. The manager decides conflicts by
 * calling InvokeBlockadeCheck on an existing lock, which calls back the new lock's CheckBlockedBy
 * overload for the existing lock's concrete type. Each subclass therefore states, for every pair
 * of types, which path relation blocks it.
 */
using System.Diagnostics;
using IBardCommon;
using IBardCommon.Paths;

namespace ZaldaVia.SynchronizationDatabaseWrapper
{
    [DebuggerDisplay("{this.GetType().Name} @ {Path}")]
    abstract class LockDescriptor : ILockDescriptor
    {
        public IBardVisualRemotePath Path { get; private set; }

        protected LockDescriptor(IBardVisualRemotePath remotePath)
        {
            Path = remotePath;
        }

        /// <summary>
        /// Tests this lock's path against the other lock's path with the given Ancestry flags, so
        /// the result depends on which lock is this and which is otherLock.
        /// </summary>
        protected bool IsPathRelatedTo(LockDescriptor otherLock, Ancestry checkedRelation)
        {
            return Path.IsInRelationTo(otherLock.Path, checkedRelation);
        }

        public abstract bool InvokeBlockadeCheck(ILockDescriptor newLock);

        public abstract bool CheckBlockedBy(SynchronizationWalkerLockDescriptor blockingLockDescriptor);

        public abstract bool CheckBlockedBy(UserOperationLockDescriptor operationLockDescriptor);

        public abstract bool CheckBlockedBy(DownloadTransferLockDescriptor downloadTransferLockDescriptor);

        public abstract bool CheckBlockedBy(UploadTransferLockDescriptor uploadTransferLockDescriptor);

        public virtual void Dispose() { }
    }
}
