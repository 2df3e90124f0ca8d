using System;

namespace IBardCoreStructure.CrashRecovery
{
    /// <summary>
    /// Flags with one bit each, so cycles combine with |. The manager recovers an info when its
    /// flags and the requested cycle share a bit.
    /// </summary>
    [Flags]
    public enum CrashRecoveryCycleType
    {
        CrashRecoveryOnApplicationStart = 1,
        PeriodicRecovery = 2,
        TwoPhaseResolveConcurrentPersistedLogic = 4,
        AfterCrash = 8,
        SessionInit = 16,
        UserSearch = 32,
        AfterUpdate = 64,
    }
}
