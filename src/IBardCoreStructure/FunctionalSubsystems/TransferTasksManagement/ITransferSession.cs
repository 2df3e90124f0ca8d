using System;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    public interface ITransferSession
    {
        ITransferTask Task { get; }

        /// <summary>
        /// Waits until the task has ended; false when the timeout passed first.
        /// </summary>
        bool WaitForCompletion(TimeSpan timeout);
    }
}
