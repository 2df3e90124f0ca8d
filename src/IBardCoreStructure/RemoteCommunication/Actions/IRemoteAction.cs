/*
 * Marker base interface for all actions IActionsAbstractFactory returns.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication.Actions
{
    public interface IRemoteAction
    {
    }
}
