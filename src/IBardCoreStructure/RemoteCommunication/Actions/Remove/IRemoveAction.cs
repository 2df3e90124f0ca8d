/*
 * Marker action type returned by both removal methods of the factory.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication.Actions.Remove
{
    public interface IRemoveAction : IRemoteAction
    {
    }
}
