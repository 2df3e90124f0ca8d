// Stand-in for the IBard service (its web services, Spring API, rsync server and sign-in):
// the versioning actions: turn versioning on (paid plan only) or off, remove one or all previous versions.
using IBardCoreStructure.RemoteCommunication.Actions.Remove;
using IBardCoreStructure.RemoteCommunication.Exceptions.RSyncExceptions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IBardService.Actions
{
    public class SwitchVersionControlAction : ServiceAction
    {
        private readonly long elementId;
        private readonly bool on;

        public SwitchVersionControlAction(long elementId, bool on)
        {
            this.elementId = elementId;
            this.on = on;
        }

        internal override void Perform(ActionContext context, ServerState s)
        {
            ElementRecord element = ServerStore.Get(s, elementId);
            RequireWritePrivilege(context, s, element);
            if (on)
            {
                RequirePaidPlan(context, s);
                element.IsVersioned = true;
                return;
            }
            foreach (ElementRecord e in ServerStore.Subtree(s, element))
            {
                e.IsVersioned = false;
            }
        }
    }

    public class RemovePreviousVersionAction : ServiceAction
    {
        private readonly long elementId;
        private readonly long versionId;

        public RemovePreviousVersionAction(long elementId, long versionId)
        {
            this.elementId = elementId;
            this.versionId = versionId;
        }

        internal override void Perform(ActionContext context, ServerState s)
        {
            ElementRecord element = ServerStore.Find(s, elementId);
            if (element == null || !element.Versions.Any(v => v.Id == versionId))
            {
                element = s.Elements.FirstOrDefault(e => e.Versions.Any(v => v.Id == versionId));
            }
            if (element == null)
            {
                throw new RSyncException();
            }
            RequireWritePrivilege(context, s, element);
            context.Store.RemovePreviousVersions(element, versionId);
        }
    }

    public class RemoveAllPreviousVersionsAction : ServiceAction, IRemoveAction
    {
        private readonly List<long> elementIds;

        public RemoveAllPreviousVersionsAction(ICollection<long> elementIds)
        {
            this.elementIds = elementIds.ToList();
        }

        internal override void Perform(ActionContext context, ServerState s)
        {
            foreach (long id in elementIds)
            {
                ElementRecord element = ServerStore.Get(s, id);
                RequireWritePrivilege(context, s, element);
                foreach (ElementRecord e in ServerStore.Subtree(s, element))
                {
                    context.Store.RemovePreviousVersions(e, null);
                }
            }
        }
    }
}
