using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.HighLevelLogic.GUI;
using System;
using System.Threading;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    /// <summary>
    /// Creates the transfer groups of upload actions and counts them.
    /// </summary>
    public class UploadTasksStatistics : IUploadTasksStatistics
    {
        private int groupsCreated;

        public int GroupsCreated
        {
            get { return groupsCreated; }
        }

        public ITransferGroup CreateTransferGroup(ISourceConnection sourceConnection, GuiProviderContext guiCtx)
        {
            if (sourceConnection == null)
            {
                throw new ArgumentNullException("sourceConnection");
            }
            Interlocked.Increment(ref groupsCreated);
            return new TransferGroup(sourceConnection, guiCtx);
        }
    }
}
