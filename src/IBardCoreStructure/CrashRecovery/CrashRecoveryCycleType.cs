using System;

namespace IBardCoreStructure.CrashRecovery
{
    [Flags]
    public enum CrashRecoveryCycleType
    {
        CrashRecoveryOnApplicationStart,
        PeriodicRecovery,
        TwoPhaseResolveConcurrentPersistedLogic,
        AfterCrash,
        SessionInit,
        UserSearch,
        AfterUpdate,
    }
}
