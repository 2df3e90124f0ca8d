/*
 * Recovery record for an update of a local element from its remote copy; it serializes only the
 * local path and recovers through CommitConflictRecoveryInfo.ResynchronizeRoot.
 */
using System;
using IBardCommon.Paths;
using IBardCoreStructure.CrashRecovery;
using ZaldaVia.RecoveryInfo;

namespace IBardRemoteActions.TransferTasksResore
{
    /// <summary>
    /// Guards updating a two-way synchronized element from its remote counterpart: the recovery synchronizes the element's root again.
    /// </summary>
    [Serializable]
    [CrashRecoveryCycle(RecoveryCycleTypes = CrashRecoveryCycleType.CrashRecoveryOnApplicationStart | CrashRecoveryCycleType.AfterCrash | CrashRecoveryCycleType.PeriodicRecovery)]
    public class UpdateTransferTaskRecoveryInfo : IBardConfigurableRecoveryInfo
    {
        private readonly IBardLocalPath _localPath;

        public UpdateTransferTaskRecoveryInfo(IBardLocalPath localPath)
        {
            _localPath = localPath;
        }

        public override BehaviourAfterRecovery Recover(ICrashRecoveryInfoHandle crashRecoveryHandle)
        {
            // This class has no manager field of its own, so it always passes the configuration's
            // background manager, and the result is CONTINUE while that manager is null.
            return CommitConflictRecoveryInfo.ResynchronizeRoot(Configuration.SynchronizationDatabase, Configuration.BackgroundSynchronizationManager, _localPath);
        }

        public override string ToString()
        {
            return string.Format("Update {0} from IBard", _localPath);
        }
    }
}
