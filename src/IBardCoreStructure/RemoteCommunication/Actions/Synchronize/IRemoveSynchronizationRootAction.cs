/*
 * Marker action type returned by CreateRemoveSynchronizationRootAction.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication.Actions.Synchronize
{
    public interface IRemoveSynchronizationRootAction : IRemoteAction
    {
    }
}
