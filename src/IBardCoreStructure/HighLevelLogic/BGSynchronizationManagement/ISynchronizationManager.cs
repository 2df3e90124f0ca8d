/*
 * Declares operations that synchronize a local path at once, either within a GUI context and
 * SyncNowMode or actively, and that add or remove synchronization roots of a given
 * SynchronizationType.
 */
using IBardCommon.Paths;
using IBardCoreStructure.HighLevelLogic.GUI;
using System;

namespace IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement
{
    public interface ISynchronizationManager
    {
        void SynchronizeNow(GuiProviderContext guiCtx, IBardLocalPath localPath, SyncNowMode mode);
        void SynchronizeNowActively(IBardLocalPath localPath);
        void AddSynchronizationRoot(IBardLocalPath localPath, bool flag, SynchronizationType type);
        void RemoveSynchronizationRoot(IBardLocalPath localPath, bool flag);
    }
}
