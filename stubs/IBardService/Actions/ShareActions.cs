// Stand-in for the IBard service (its web services, Spring API, rsync server and sign-in):
// the sharing actions: share an element with another account of the service, unshare with one or all.
using IBardCoreStructure.RemoteCommunication.Actions.Share;
using IBardCoreStructure.RemoteCommunication.Exceptions.RSyncExceptions;
using System;
using System.Linq;

namespace IBardService.Actions
{
    public class ShareWithUserAction : ServiceAction, IShareWithUserAction
    {
        private readonly long elementId;
        private readonly string userLogin;
        private readonly bool read;
        private readonly bool write;
        private bool shared;

        public ShareWithUserAction(long elementId, string userLogin, bool read, bool write)
        {
            this.elementId = elementId;
            this.userLogin = userLogin;
            this.read = read;
            this.write = write;
        }

        public event EventHandler<FileSharedWithUserEventArgs> FileSharedWithUser;

        internal override void Perform(ActionContext context, ServerState s)
        {
            ElementRecord element = ServerStore.Get(s, elementId);
            if (!string.Equals(element.Owner, context.Login, StringComparison.OrdinalIgnoreCase))
            {
                throw new FileAccessDeniedException();
            }
            AccountRecord user = ServerStore.Account(s, userLogin);
            element.Shares.RemoveAll(sh => string.Equals(sh.UserLogin, user.Login, StringComparison.OrdinalIgnoreCase));
            element.Shares.Add(new ShareRecord { UserLogin = user.Login, Read = read || write, Write = write });
            user.Messages.Add(new UserMessage(context.Login, context.Login + " shared " + element.Name + " with you", DateTime.UtcNow));
            shared = true;
        }

        internal override void RaiseEvents()
        {
            EventHandler<FileSharedWithUserEventArgs> handler = FileSharedWithUser;
            if (shared && handler != null)
            {
                handler(this, new FileSharedWithUserEventArgs());
            }
        }
    }

    public class UnshareWithUserAction : ServiceAction, IUnshareWithUserAction
    {
        private readonly long elementId;
        private readonly string userLogin;
        private bool unshared;

        public UnshareWithUserAction(long elementId, string userLogin)
        {
            this.elementId = elementId;
            this.userLogin = userLogin;
        }

        public event EventHandler<FileUnsharedWithUserEventArgs> FileUnsharedWithUser;

        internal override void Perform(ActionContext context, ServerState s)
        {
            ElementRecord element = ServerStore.Get(s, elementId);
            if (!string.Equals(element.Owner, context.Login, StringComparison.OrdinalIgnoreCase))
            {
                throw new FileAccessDeniedException();
            }
            unshared = element.Shares.RemoveAll(sh => string.Equals(sh.UserLogin, userLogin, StringComparison.OrdinalIgnoreCase)) > 0;
        }

        internal override void RaiseEvents()
        {
            EventHandler<FileUnsharedWithUserEventArgs> handler = FileUnsharedWithUser;
            if (unshared && handler != null)
            {
                handler(this, new FileUnsharedWithUserEventArgs());
            }
        }
    }

    public class UnshareWithAllUsersAction : ServiceAction, IUnshareWithAllUsersAction
    {
        private readonly long elementId;

        public UnshareWithAllUsersAction(long elementId)
        {
            this.elementId = elementId;
        }

        public event EventHandler FileUnsharedWithAllUsers;

        internal override void Perform(ActionContext context, ServerState s)
        {
            ElementRecord element = ServerStore.Get(s, elementId);
            if (!string.Equals(element.Owner, context.Login, StringComparison.OrdinalIgnoreCase))
            {
                throw new FileAccessDeniedException();
            }
            element.Shares.Clear();
        }

        internal override void RaiseEvents()
        {
            EventHandler handler = FileUnsharedWithAllUsers;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
