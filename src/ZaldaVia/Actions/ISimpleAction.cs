/*
 * Declares an action that runs against an element id inside a synchronization subtree and that can
 * produce crash-recovery information for that subtree, using a GUI context.
 */
using System;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
namespace ZaldaVia.Actions
{
    interface ISimpleAction
    {
        ICrashRecoveryInfo CreateCrashRecoveryInfo(ISynchronizationDatabaseSubtreeHandle synchronizationSubtree, GuiProviderContext guiCtx);
        /// <summary>
        /// The element is given by its numeric id, and the subtree handle is passed in by the
        /// caller.
        /// </summary>
        void DoAction(Int64 elementId, ISynchronizationDatabaseSubtreeHandle synchronizationSubtree);
    }
}
