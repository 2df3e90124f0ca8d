/*
 * Queues tasks or runs them at once, hands out upload tokens, and tells whether any queued or
 * running task matches.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    public interface ITransferTasksManager
    {
        bool Exists(Predicate<ITransferTask> match);
        ITransferToken GetUploadToken();
        void AddToQueue(ITransferTask task);
        ITransferSession ExecuteTaskImmediately(ITransferTask task);
    }
}
