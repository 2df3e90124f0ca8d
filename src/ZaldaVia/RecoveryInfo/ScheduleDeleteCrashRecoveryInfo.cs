/*
 * Repeats a schedule deletion after an interruption by calling the concrete ScheduleFacade's
 * Delete with the persisted id and name. The cast requires Configuration.SchedulesFacade to be a
 * ScheduleFacade. A lost connection returns CLOSE_SESSION; any other exception from Delete leaves
 * Recover uncaught.
 */
using System;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.RemoteCommunication.Exceptions;
using ZaldaVia.TaskScheduler;

namespace ZaldaVia.RecoveryInfo
{
    /// <summary>
    /// Guards deleting a schedule from the Windows tasks and from the server (ScheduleFacade.Delete): the recovery deletes it again.
    /// </summary>
    [Serializable]
    [ExclusiveCrashRecovery]
    [CrashRecoveryCycle(RecoveryCycleTypes = CrashRecoveryCycleType.CrashRecoveryOnApplicationStart | CrashRecoveryCycleType.AfterCrash | CrashRecoveryCycleType.PeriodicRecovery)]
    public class ScheduleDeleteCrashRecoveryInfo : IBardConfigurableRecoveryInfo
    {
        private readonly long _scheduleId;
        private readonly string _scheduleName;

        /// <summary>
        /// Both id and name are kept because Delete takes both, and ToString shows both.
        /// </summary>
        public ScheduleDeleteCrashRecoveryInfo(long scheduleId, string scheduleName)
        {
            _scheduleId = scheduleId;
            _scheduleName = scheduleName;
        }

        public override BehaviourAfterRecovery Recover(ICrashRecoveryInfoHandle crashRecoveryHandle)
        {
            try
            {
                ((ScheduleFacade)Configuration.SchedulesFacade).Delete(_scheduleId, _scheduleName);
            }
            catch (ConnectionLostException)
            {
                return BehaviourAfterRecovery.CLOSE_SESSION;
            }
            return BehaviourAfterRecovery.RemoveRecoveryInfo;
        }

        public override string ToString()
        {
            return string.Format("Delete the schedule {0} ({1})", _scheduleName, _scheduleId);
        }
    }
}
