// Stand-in for the IBard service (its web services, Spring API, rsync server and sign-in):
// a single-action session: performing an action changes the stored state; the action's events follow.
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.RSync;
using IBardService.Actions;
using System;

namespace IBardService
{
    public class RemoteActionSession : IRemoteActionSession
    {
        private readonly RSyncConnector connector;
        private bool performed;
        private bool disposed;

        public RemoteActionSession(RSyncConnector connector)
        {
            this.connector = connector;
        }

        public void PerformAction(IRemoteAction action)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RemoteActionSession");
            }
            if (performed)
            {
                throw new InvalidOperationException("A single-action session performs one action.");
            }
            var serviceAction = action as ServiceAction;
            if (serviceAction == null)
            {
                throw new ArgumentException("Not an action of this service.", "action");
            }
            performed = true;
            var context = new ActionContext(connector.Server.Store, connector.Login, connector.Sid);
            connector.Server.Store.Change(s => serviceAction.Perform(context, s.SeenBy(context.Login)));
            serviceAction.RaiseEvents();
        }

        public void Dispose()
        {
            disposed = true;
        }
    }
}
