/*
 * A disposable token whose IsValid tells whether its uploads may still start.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    public interface ITransferToken : IDisposable
    {
        bool IsValid { get; }
    }
}
