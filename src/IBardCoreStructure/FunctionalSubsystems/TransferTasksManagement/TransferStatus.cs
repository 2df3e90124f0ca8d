using System;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    public enum TransferStatus
    {
        Completed,
        Failed,
    }
}
