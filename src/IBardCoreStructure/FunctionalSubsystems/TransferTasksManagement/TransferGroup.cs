using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.HighLevelLogic.GUI;
using System;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    /// <summary>
    /// The uploads of one user action: from one source connection, asking in one GUI context.
    /// </summary>
    public class TransferGroup : ITransferGroup
    {
        public TransferGroup(ISourceConnection sourceConnection, GuiProviderContext guiContext)
        {
            SourceConnection = sourceConnection;
            GuiContext = guiContext;
        }

        public GuiProviderContext GuiContext { get; private set; }

        public ISourceConnection SourceConnection { get; private set; }
    }
}
