using System;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    public enum TransferStatus
    {
        Completed,
        Failed,
        Waiting,
        InProgress,
        /// <summary>
        /// Not transferred: the queue or the token was cancelled, or the user declined to overwrite the target.
        /// </summary>
        Cancelled,
    }
}
