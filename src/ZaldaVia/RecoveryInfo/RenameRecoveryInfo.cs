using IBardCommon.Paths;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using System;

namespace ZaldaVia.RecoveryInfo
{
    [Serializable]
    public class RenameRecoveryInfo : ICrashRecoveryInfo
    {
        public RenameRecoveryInfo(ISynchronizationDatabaseSubtreeHandle source, ISynchronizationDatabaseSubtreeHandle destination, GuiProviderContext guiCtx) { }
        public RenameRecoveryInfo(ISynchronizationDatabaseSubtreeHandle source, ISynchronizationDatabaseSubtreeHandle destination, IBardLocalPath localPath, GuiProviderContext guiCtx) { }
        public BehaviourAfterRecovery Recover(ICrashRecoveryInfoHandle crashRecoveryHandle) { throw new NotImplementedException(); }
    }
}
