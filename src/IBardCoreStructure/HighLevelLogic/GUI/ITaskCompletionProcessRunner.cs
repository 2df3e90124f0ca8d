/*
 * Attaches to a transfer task; instances come from IGui.GetNewTaskCompletionProcessRunner.
 */
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using System;

namespace IBardCoreStructure.HighLevelLogic.GUI
{
    public interface ITaskCompletionProcessRunner
    {
        void AttachTo(ITransferTask task);
    }
}
