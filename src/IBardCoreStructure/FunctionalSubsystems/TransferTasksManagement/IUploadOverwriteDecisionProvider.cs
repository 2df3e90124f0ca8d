using IBardCoreStructure.HighLevelLogic.GUI;
using System;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    public interface IUploadOverwriteDecisionProvider
    {
        bool UserCancelled { get; }
        /// <summary>
        /// After ShouldOverwrite answered false: whether to upload under a new name instead.
        /// </summary>
        bool ShouldChangeName { get; }
        bool ShouldOverwrite(GuiProviderContext guiCtx, string remotePath);
    }
}
