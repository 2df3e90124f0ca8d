/*
 * Carries the task whose status changed to the handlers of Updated.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    public class TransferTaskUpdatedEventArgs : EventArgs
    {
        public ITransferTask Task { get; set; }
    }
}
