/*
 * Makes a new TransferGroup on every call, pairing the source connection with the GUI context. A
 * null connection throws, while a null GUI context is stored as given.
 */
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.HighLevelLogic.GUI;
using System;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    /// <summary>
    /// Creates the transfer groups of upload actions.
    /// </summary>
    public class UploadTasksStatistics : IUploadTasksStatistics
    {
        public ITransferGroup CreateTransferGroup(ISourceConnection sourceConnection, GuiProviderContext guiCtx)
        {
            if (sourceConnection == null)
            {
                throw new ArgumentNullException("sourceConnection");
            }
            return new TransferGroup(sourceConnection, guiCtx);
        }
    }
}
