/*
 * Add action that reports its assigned long id through IdAssigned.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication.Actions.Upload
{
    public interface IAddRemoteAction : IRemoteAction
    {
        event EventHandler<IdAssignedEventArgs> IdAssigned;
    }
}
