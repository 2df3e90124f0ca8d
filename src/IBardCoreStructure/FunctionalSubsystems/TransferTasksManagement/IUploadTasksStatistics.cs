/*
 * Creates the transfer group shared by upload tasks of one source connection and GUI context.
 */
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.HighLevelLogic.GUI;
using System;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    public interface IUploadTasksStatistics
    {
        ITransferGroup CreateTransferGroup(ISourceConnection sourceConnection, GuiProviderContext guiCtx);
    }
}
