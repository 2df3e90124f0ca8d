/*
 * Decides whether a download may replace an existing local element, either without asking or
 * through a yes/no dialog shown on the GUI that the caller's context selects.
 */
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.HighLevelLogic.GUI;
using Language;

namespace IBardRemoteActions.Utils
{
    /// <summary>
    /// Asks the user whether a download may overwrite an existing local element
    /// (or overwrites without asking when constructed so).
    /// </summary>
    public class DownloadOverwriteDecisionProvider : IDownloadOverwriteDecisionProvider
    {
        private readonly IGuiDispatcher guiDispatcher;
        private readonly bool overwriteWithoutAsking;

        public DownloadOverwriteDecisionProvider(IGuiDispatcher guiDispatcher, bool overwriteWithoutAsking)
        {
            this.guiDispatcher = guiDispatcher;
            this.overwriteWithoutAsking = overwriteWithoutAsking;
        }

        public bool ShouldOverwrite(GuiProviderContext guiCtx, string localPath)
        {
            // With the flag set, no dialog is shown and the dispatcher is not consulted.
            if (overwriteWithoutAsking)
            {
                return true;
            }
            IGui gui = guiDispatcher.GetGui(guiCtx);
            // Only a Yes result returns true; every other dialog result returns false.
            return gui.ShowYesNoDialog(string.Format(Resource.UOD_OverwriteQuestion, localPath)) == YesNoDialogResult.Yes;
        }
    }
}
