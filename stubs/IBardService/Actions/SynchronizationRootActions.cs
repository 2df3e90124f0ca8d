// Stand-in for the IBard service (its web services, Spring API, rsync server and sign-in):
// the synchronization root actions: a root is a folder that one machine (its SID) backs up or keeps two-way, with a schedule name.
using IBardCoreStructure.RemoteCommunication.Actions.Synchronize;
using IBardCoreStructure.RemoteCommunication.Exceptions.RSyncExceptions;
using System;
using System.Linq;

namespace IBardService.Actions
{
    internal static class Roots
    {
        public static SyncRootRecord FindOrAdd(ActionContext context, ServerState s, long folderId, string sid)
        {
            ServerStore.GetFolder(s, folderId);
            SyncRootRecord root = s.Roots.FirstOrDefault(r => r.FolderId == folderId && r.Sid == sid);
            if (root == null)
            {
                root = new SyncRootRecord { Login = context.Login, FolderId = folderId, Sid = sid };
                s.Roots.Add(root);
            }
            return root;
        }

        public static void RequireSchedule(ActionContext context, ServerState s, string scheduleName)
        {
            if (!string.IsNullOrEmpty(scheduleName) && !ServerStore.Account(s, context.Login).Schedules.Any(x => x.Name == scheduleName))
            {
                throw new ScheduleNotFoundException();
            }
        }
    }

    public class AddSynchronizationRootAction : ServiceAction, IAddSynchronizationRootAction
    {
        private readonly long folderId;
        private readonly string sid;
        private readonly string scheduleName;

        public AddSynchronizationRootAction(long folderId, string sid, string scheduleName)
        {
            this.folderId = folderId;
            this.sid = sid;
            this.scheduleName = scheduleName;
        }

        internal override void Perform(ActionContext context, ServerState s)
        {
            Roots.RequireSchedule(context, s, scheduleName);
            SyncRootRecord root = Roots.FindOrAdd(context, s, folderId, sid);
            root.ScheduleName = scheduleName;
            root.TwoWay = false;
        }
    }

    /// <summary>Adds a two-way root for this machine (attach: joins a folder that may already be another machine's two-way root). Paid plan only.</summary>
    public class AddTwoWaySynchronizationRootAction : ServiceAction
    {
        private readonly long folderId;

        public AddTwoWaySynchronizationRootAction(long folderId)
        {
            this.folderId = folderId;
        }

        internal override void Perform(ActionContext context, ServerState s)
        {
            RequirePaidPlan(context, s);
            SyncRootRecord root = Roots.FindOrAdd(context, s, folderId, context.Sid);
            root.TwoWay = true;
        }
    }

    public class RemoveSynchronizationRootAction : ServiceAction, IRemoveSynchronizationRootAction
    {
        private readonly long rootId;
        private readonly string sid;

        public RemoveSynchronizationRootAction(long rootId, string sid)
        {
            this.rootId = rootId;
            this.sid = sid;
        }

        /// <summary>Removes the caller's root on the folder; when the caller has none there, the folder's roots (other machines').</summary>
        internal override void Perform(ActionContext context, ServerState s)
        {
            if (s.Roots.RemoveAll(r => r.FolderId == rootId && r.Sid == sid) == 0)
            {
                s.Roots.RemoveAll(r => r.FolderId == rootId);
            }
        }
    }

    public class UpdateSynchronizationRootAction : ServiceAction
    {
        private readonly long rootId;
        private readonly string scheduleName;
        private readonly bool database;

        public UpdateSynchronizationRootAction(long rootId, string scheduleName, bool database)
        {
            this.rootId = rootId;
            this.scheduleName = scheduleName;
            this.database = database;
        }

        internal override void Perform(ActionContext context, ServerState s)
        {
            Roots.RequireSchedule(context, s, scheduleName);
            SyncRootRecord root;
            if (database)
            {
                root = Roots.FindOrAdd(context, s, rootId, context.Sid);
                root.IsDatabaseRoot = true;
            }
            else
            {
                root = s.Roots.FirstOrDefault(r => r.FolderId == rootId && r.Sid == context.Sid);
                if (root == null)
                {
                    throw new RSyncException();
                }
            }
            root.ScheduleName = scheduleName;
        }
    }

    public class MigrateSynchronizationRootAction : ServiceAction, IUpdateSynchronizationRootAction
    {
        private readonly string targetRemotePath;
        private readonly string scheduleName;

        public MigrateSynchronizationRootAction(string targetRemotePath, string scheduleName)
        {
            this.targetRemotePath = targetRemotePath;
            this.scheduleName = scheduleName;
        }

        public long RootNodeIdOnServer { get; private set; }

        internal override void Perform(ActionContext context, ServerState s)
        {
            ElementRecord folder = ServerStore.Resolve(s, Account(context, s), targetRemotePath);
            if (folder == null || !folder.IsFolder)
            {
                throw new RSyncException();
            }
            Roots.RequireSchedule(context, s, scheduleName);
            SyncRootRecord root = Roots.FindOrAdd(context, s, folder.Id, context.Sid);
            root.ScheduleName = scheduleName;
            RootNodeIdOnServer = folder.Id;
        }
    }
}
