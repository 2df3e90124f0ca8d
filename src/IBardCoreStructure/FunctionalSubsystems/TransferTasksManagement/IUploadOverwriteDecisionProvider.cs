using IBardCoreStructure.HighLevelLogic.GUI;
using System;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    public interface IUploadOverwriteDecisionProvider
    {
        bool UserCancelled { get; }
        bool ShouldOverwrite(GuiProviderContext guiCtx, string remotePath);
    }
}
