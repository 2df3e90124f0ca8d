/*
 * Event arguments that carry no data beyond EventArgs.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    public class SynchronizationLockAcquiredEventArgs : EventArgs
    {
    }
}
