using System;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    public interface ITransferSession
    {
    }
}
