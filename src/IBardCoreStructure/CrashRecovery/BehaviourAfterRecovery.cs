using System;

namespace IBardCoreStructure.CrashRecovery
{
    public enum BehaviourAfterRecovery
    {
        RemoveRecoveryInfo,
        Remove,
        CONTINUE,
        CLOSE_SESSION,
    }
}
