using System;

namespace IBardRemoteActions.TransferTasksResore
{
    public class UpdateTransferTaskRecoveryInfo
    {
    }
}
