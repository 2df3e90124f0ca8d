/*
 * Registers infos, loads those left on disk, recovers them per cycle, and signals each finished
 * cycle.
 */
using System;

namespace IBardCoreStructure.CrashRecovery
{
    public interface ICrashRecoveryManager
    {
        ICrashRecoveryInfoHandle Register(ICrashRecoveryInfo info);
        void Load();
        void DoRecovery(CrashRecoveryCycleType cycleType);
        event EventHandler<CrashRecoveryFinishedEventArgs> CrashRecoveryFinished;
    }
}
