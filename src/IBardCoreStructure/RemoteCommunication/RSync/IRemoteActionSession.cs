/*
 * A disposable session through which callers perform remote actions; dispose it once the session
 * is no longer needed.
 */
using IBardCoreStructure.RemoteCommunication.Actions;
using System;

namespace IBardCoreStructure.RemoteCommunication.RSync
{
    public interface IRemoteActionSession : IDisposable
    {
        void PerformAction(IRemoteAction action);
    }
}
