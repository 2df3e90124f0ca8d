// Stand-in for the IBard service (its web services, Spring API, rsync server and sign-in):
// the base of its rsync actions: an action changes the stored state when a session performs it, then raises its events.
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.Exceptions.RSyncExceptions;
using System;

namespace IBardService.Actions
{
    public abstract class ServiceAction : IRemoteAction
    {
        internal abstract void Perform(ActionContext context, ServerState s);

        internal virtual void RaiseEvents()
        {
        }

        internal static AccountRecord Account(ActionContext context, ServerState s)
        {
            return ServerStore.Account(s, context.Login);
        }

        internal static void RequireWritePrivilege(ActionContext context, ServerState s, ElementRecord element)
        {
            if (!ServerStore.HasWritePrivilege(s, element, context.Login))
            {
                throw new FileAccessDeniedException();
            }
        }

        internal static void RequirePaidPlan(ActionContext context, ServerState s)
        {
            if (!Account(context, s).IsPaid)
            {
                throw new FileAccessDeniedException();
            }
        }
    }

    internal sealed class ActionContext
    {
        public ActionContext(ServerStore store, string login, string sid)
        {
            Store = store;
            Login = login;
            Sid = sid;
        }

        public ServerStore Store { get; private set; }
        public string Login { get; private set; }
        public string Sid { get; private set; }
    }
}
