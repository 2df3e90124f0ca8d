/*
 * Pairs the source connection of a group of tasks with the GUI context in which their questions
 * are asked.
 */
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.HighLevelLogic.GUI;
using System;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    public interface ITransferGroup
    {
        GuiProviderContext GuiContext { get; }
        ISourceConnection SourceConnection { get; }
    }
}
