using System;

namespace IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement
{
    public enum SynchronizationType
    {
        BothWays,
        Local,
        LocalSynchronization,
        FileSystemBackup,
    }
}
