using IBardCoreStructure.CrashRecovery;
using System;

namespace ZaldaVia.RecoveryInfo
{
    [Serializable]
    public class ScheduleDeleteCrashRecoveryInfo : ICrashRecoveryInfo
    {
        public ScheduleDeleteCrashRecoveryInfo(long scheduleId, string scheduleName) { }
        public BehaviourAfterRecovery Recover(ICrashRecoveryInfoHandle crashRecoveryHandle) { throw new NotImplementedException(); }
    }
}
