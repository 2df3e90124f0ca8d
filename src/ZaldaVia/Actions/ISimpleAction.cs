using System;
using CymeVelCoreStructure.FunctionalSubsystems.LocalDBManagement;
using CymeVelCoreStructure.FunctionalSubsystems.CachedFileSystem;
using CymeVelCoreStructure.CrashRecovery;
using CymeVelCoreStructure.HighLevelLogic.GUI;
using CymeVelCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
namespace ZaldaVia.Actions
{
    interface ISimpleAction
    {
        ICrashRecoveryInfo CreateCrashRecoveryInfo(ISynchronizationDatabaseSubtreeHandle synchronizationSubtree, GuiProviderContext guiCtx);
        void DoAction(Int64 elementId, ISynchronizationDatabaseSubtreeHandle synchronizationSubtree);
    }
}
