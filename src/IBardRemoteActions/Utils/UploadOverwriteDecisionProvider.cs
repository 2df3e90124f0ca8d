using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.HighLevelLogic.GUI;
using Language;

namespace IBardRemoteActions.Utils
{
    /// <summary>
    /// Asks the user what to do when an uploaded element meets an existing one:
    /// overwrite it, keep both under a new name, or cancel.
    /// </summary>
    public class UploadOverwriteDecisionProvider : IUploadOverwriteDecisionProvider
    {
        private readonly IGuiDispatcher guiDispatcher;

        public UploadOverwriteDecisionProvider(IGuiDispatcher guiDispatcher)
        {
            this.guiDispatcher = guiDispatcher;
        }

        public bool UserCancelled { get; private set; }

        public bool ShouldChangeName { get; private set; }

        public bool ShouldOverwrite(GuiProviderContext guiCtx, string remotePath)
        {
            ShouldChangeName = false;
            IGui gui = guiDispatcher.GetGui(guiCtx);
            if (gui.ShowYesNoDialog(string.Format(Resource.UOD_OverwriteQuestion, remotePath)) == YesNoDialogResult.Yes)
            {
                return true;
            }
            ShouldChangeName = gui.ShowYesNoDialog(string.Format(Resource.UOD_ChangeNameQuestion, remotePath)) == YesNoDialogResult.Yes;
            UserCancelled = !ShouldChangeName;
            return false;
        }
    }
}
