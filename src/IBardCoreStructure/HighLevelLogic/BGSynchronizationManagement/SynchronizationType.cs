/*
 * Kinds of synchronization root; each alias shares the value of the member just before it.
 */
using System;

namespace IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement
{
    public enum SynchronizationType
    {
        BothWays,
        LocalSynchronization = BothWays,
        Local,
        FileSystemBackup = Local,
    }
}
