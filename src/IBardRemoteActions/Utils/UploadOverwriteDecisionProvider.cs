using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.HighLevelLogic.GUI;
using System;

namespace IBardRemoteActions.Utils
{
    public class UploadOverwriteDecisionProvider : IUploadOverwriteDecisionProvider
    {
        public UploadOverwriteDecisionProvider(IGuiDispatcher guiDispatcher) { }
        public bool UserCancelled { get; set; }
        public bool ShouldChangeName { get; set; }
        public bool ShouldOverwrite(GuiProviderContext guiCtx, string remotePath) { throw new NotImplementedException(); }
    }
}
