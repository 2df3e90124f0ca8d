/*
 * Unshare-all action that raises a plain FileUnsharedWithAllUsers event.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication.Actions.Share
{
    public interface IUnshareWithAllUsersAction : IRemoteAction
    {
        event EventHandler FileUnsharedWithAllUsers;
    }
}
