/*
 * The result of one Recover call; Remove has the same value as RemoveRecoveryInfo.
 */
using System;

namespace IBardCoreStructure.CrashRecovery
{
    public enum BehaviourAfterRecovery
    {
        RemoveRecoveryInfo,
        Remove = RemoveRecoveryInfo,
        CONTINUE,
        CLOSE_SESSION,
    }
}
