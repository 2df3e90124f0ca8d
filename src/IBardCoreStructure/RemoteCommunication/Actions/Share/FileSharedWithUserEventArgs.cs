/*
 * Empty event data for IShareWithUserAction.FileSharedWithUser.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication.Actions.Share
{
    public class FileSharedWithUserEventArgs : EventArgs
    {
    }
}
