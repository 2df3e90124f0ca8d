/*
 * Extends IRemoteAction with one event whose handlers receive FileUnsharedWithUserEventArgs.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication.Actions.Share
{
    public interface IUnshareWithUserAction : IRemoteAction
    {
        event EventHandler<FileUnsharedWithUserEventArgs> FileUnsharedWithUser;
    }
}
