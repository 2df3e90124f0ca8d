using IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement;
using IBardCrashRecovery;
using System;

namespace IBardRemoteActions.TransferTasksResore
{
    public class CommitConflictRecoveryInfo
    {
        public void Initialize(IBardRecoveryConfiguration configuration, ISynchronizationManager synchronizationManager) { throw new NotImplementedException(); }
    }
}
