using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.HighLevelLogic.GUI;
using System;

namespace IBardRemoteActions.Utils
{
    public class DownloadOverwriteDecisionProvider : IDownloadOverwriteDecisionProvider
    {
        public DownloadOverwriteDecisionProvider(IGuiDispatcher guiDispatcher, bool flag) { }
    }
}
