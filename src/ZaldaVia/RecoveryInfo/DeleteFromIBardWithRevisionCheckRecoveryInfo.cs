using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using System;

namespace ZaldaVia.RecoveryInfo
{
    [Serializable]
    public class DeleteFromIBardWithRevisionCheckRecoveryInfo : ICrashRecoveryInfo
    {
        public DeleteFromIBardWithRevisionCheckRecoveryInfo(ISynchronizationDatabaseSubtreeHandle subtreeHandle) { }
        public BehaviourAfterRecovery Recover(ICrashRecoveryInfoHandle crashRecoveryHandle) { throw new NotImplementedException(); }
    }
}
