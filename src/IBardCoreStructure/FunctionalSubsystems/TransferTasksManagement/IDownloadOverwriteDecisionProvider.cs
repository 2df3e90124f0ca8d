/*
 * Answers, for a download, whether a local path may be overwritten, asking within a GUI context.
 */
using IBardCoreStructure.HighLevelLogic.GUI;
using System;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    public interface IDownloadOverwriteDecisionProvider
    {
        bool ShouldOverwrite(GuiProviderContext guiCtx, string localPath);
    }
}
