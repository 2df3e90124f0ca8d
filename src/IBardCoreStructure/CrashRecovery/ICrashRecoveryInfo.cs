/*
 * An operation that can be recovered; its result decides whether it is kept.
 */
using System;

namespace IBardCoreStructure.CrashRecovery
{
    public interface ICrashRecoveryInfo
    {
        BehaviourAfterRecovery Recover(ICrashRecoveryInfoHandle crashRecoveryHandle);
    }
}
