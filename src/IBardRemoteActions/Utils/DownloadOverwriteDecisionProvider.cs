using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.HighLevelLogic.GUI;

namespace IBardRemoteActions.Utils
{
    /// <summary>
    /// Asks the user whether a download may overwrite an existing local element.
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
    }
}
