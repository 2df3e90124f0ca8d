/*
 * Event data carrying the download task that a recovery info has just created and is about to
 * queue.
 */
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using System;
using TaskScheduler;

namespace IBardRemoteActions.TransferTasksResore
{
    public class TaskCreatedEventArgs : EventArgs
    {
        public IDownloadTransferTask Task { get; set; }
    }
}
