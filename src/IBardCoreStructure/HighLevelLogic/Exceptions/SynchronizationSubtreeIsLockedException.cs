/*
 * Exception naming the requested path and the path whose operation holds the lock. A null path
 * becomes an empty spot in the message, e.g. " is locked by an operation on X".
 */
using IBardCommon.Paths;
using System;

namespace IBardCoreStructure.HighLevelLogic.Exceptions
{
    public class SynchronizationSubtreeIsLockedException : Exception
    {
        public SynchronizationSubtreeIsLockedException(IBardVisualRemotePath requestedPath, IBardVisualRemotePath lockedPath)
            : base(string.Format("{0} is locked by an operation on {1}", requestedPath == null ? null : requestedPath.FullPath, lockedPath == null ? null : lockedPath.FullPath)) { }
    }
}
