/*
 * Supplies crash recovery with the configuration and synchronization manager that commit-conflict
 * recovery infos need. CanHandleType accepts exactly two types, compared by exact type, so
 * subclasses do not match. Initialize injects both dependencies only into
 * CommitConflictRecoveryInfo instances. An UpdateTransferTaskRecoveryInfo is accepted but left as
 * it is.
 */
using System;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCrashRecovery;
using IBardRemoteActions.TransferTasksResore;

namespace ZaldaVia.RecoveryInfo
{
    public class TwoWaySynchronizationRecoveryInfoFactory : ICrashRecoveryFactory
    {
        private readonly IBardRecoveryConfiguration _configuration;
        private readonly ISynchronizationManager _syncManager;
        public TwoWaySynchronizationRecoveryInfoFactory(IBardRecoveryConfiguration configuration, ISynchronizationManager syncManager)
        {
            _configuration = configuration;
            _syncManager = syncManager;
        }
        #region Implementation of ICrashRecoveryFactory

        public bool CanHandleType(Type t)
        {
            return t.Equals(typeof(CommitConflictRecoveryInfo)) ||
                   t.Equals(typeof(UpdateTransferTaskRecoveryInfo));
        }

        public void Initialize(ICrashRecoveryInfo crashRecoveryInfo)
        {
            // The as-cast yields null for every other info type, which is then skipped.
            CommitConflictRecoveryInfo info = crashRecoveryInfo as CommitConflictRecoveryInfo;
            if (info != null)
            {
                info.Initialize(_configuration,_syncManager);
            }
        }

        #endregion
    }
}
