using System;

namespace IBardRemoteActions.TransferTasksResore
{
    public class TransferTasksRecoveryFactory
    {
        public event EventHandler<DownloadTaskRecoveryInfoInitializedEventArgs> DownloadTaskRecoveryInfoInitialized;
    }
}
