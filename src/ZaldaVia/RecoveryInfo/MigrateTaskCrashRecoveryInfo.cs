using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using System;

namespace ZaldaVia.RecoveryInfo
{
    [Serializable]
    public class MigrateTaskCrashRecoveryInfo : ICrashRecoveryInfo
    {
        public MigrateTaskCrashRecoveryInfo(ISynchronizationRoot root, long scheduleId) { }
        public BehaviourAfterRecovery Recover(ICrashRecoveryInfoHandle crashRecoveryHandle) { throw new NotImplementedException(); }
    }
}
