/*
 * An upload task that exposes the transfer group it belongs to.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    public interface IUploadTransferTask : ITransferTask
    {
        ITransferGroup TransferGroup { get; }
    }
}
