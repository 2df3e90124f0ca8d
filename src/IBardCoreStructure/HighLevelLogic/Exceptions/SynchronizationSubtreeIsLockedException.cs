using IBardCommon.Paths;
using System;

namespace IBardCoreStructure.HighLevelLogic.Exceptions
{
    public class SynchronizationSubtreeIsLockedException : Exception
    {
        public SynchronizationSubtreeIsLockedException(IBardVisualRemotePath requestedPath, IBardVisualRemotePath lockedPath) { }
    }
}
