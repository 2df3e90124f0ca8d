using System;

namespace IBardRemoteActions.TransferTasksResore
{
    public class DownloadTransferTaskRecoveryInfo
    {
        public event EventHandler<TaskCreatedEventArgs> TaskCreated;
    }
}
