/*
 * Marker action type returned by CreateAddSynchronizationRootAction.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication.Actions.Synchronize
{
    public interface IAddSynchronizationRootAction : IRemoteAction
    {
    }
}
