using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using System;

namespace ZaldaVia.RecoveryInfo
{
    [Serializable]
    public class DeleteFromIBardRecoveryInfo : ICrashRecoveryInfo
    {
        public DeleteFromIBardRecoveryInfo(ISynchronizationDatabaseSubtreeHandle subtreeHandle, GuiProviderContext guiCtx) { }
        public BehaviourAfterRecovery Recover(ICrashRecoveryInfoHandle crashRecoveryHandle) { throw new NotImplementedException(); }
    }
}
