/*
 * Migration action that exposes the root node's id on the server.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication.Actions.Synchronize
{
    public interface IUpdateSynchronizationRootAction : IRemoteAction
    {
        long RootNodeIdOnServer { get; }
    }
}
