/*
 * Event data carrying the download recovery info that the factory has just initialized.
 */
using System;

namespace IBardRemoteActions.TransferTasksResore
{
    public class DownloadTaskRecoveryInfoInitializedEventArgs : EventArgs
    {
        public DownloadTransferTaskRecoveryInfo RecoveryInfo { get; set; }
    }
}
