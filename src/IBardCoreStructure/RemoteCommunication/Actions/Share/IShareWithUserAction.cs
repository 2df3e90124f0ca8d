/*
 * Share action that raises FileSharedWithUser, with empty event data.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication.Actions.Share
{
    public interface IShareWithUserAction : IRemoteAction
    {
        event EventHandler<FileSharedWithUserEventArgs> FileSharedWithUser;
    }
}
