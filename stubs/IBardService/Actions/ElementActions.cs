// Stand-in for the IBard service (its web services, Spring API, rsync server and sign-in):
// the actions on files and folders: add, move, rename, owner, privileges, remove, delete with revision check.
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.FunctionalSubsystems.Exceptions;
using IBardCoreStructure.RemoteCommunication.Actions.Remove;
using IBardCoreStructure.RemoteCommunication.Actions.Upload;
using IBardCoreStructure.RemoteCommunication.Exceptions.RSyncExceptions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IBardService.Actions
{
    public class AddElementAction : ServiceAction, IAddRemoteAction
    {
        private readonly long parentId;
        private readonly string name;
        private readonly EncryptionType encryption;
        private readonly bool isFolder;

        public AddElementAction(long parentId, string name, EncryptionType encryption, bool isFolder)
        {
            this.parentId = parentId;
            this.name = name;
            this.encryption = encryption;
            this.isFolder = isFolder;
        }

        public event EventHandler<IdAssignedEventArgs> IdAssigned;

        public long? AssignedId { get; private set; }

        internal override void Perform(ActionContext context, ServerState s)
        {
            if (!IBardVisualRemotePath.IsRemotePathPartValid(name))
            {
                throw new RSyncException();
            }
            ElementRecord parent = ServerStore.GetFolder(s, parentId);
            RequireWritePrivilege(context, s, parent);
            ElementRecord existing = ServerStore.Child(s, parentId, name);
            if (existing != null)
            {
                if (existing.IsFolder != isFolder)
                {
                    throw new RemoteElementAlreadyExistException(string.Join("/", ServerStore.PathParts(s, existing)));
                }
                AssignedId = existing.Id;
                return;
            }
            ElementRecord created = ServerStore.NewElement(s, parent.Id, name, isFolder, context.Login, encryption);
            created.IsDamaged = !isFolder;
            AssignedId = created.Id;
        }

        internal override void RaiseEvents()
        {
            EventHandler<IdAssignedEventArgs> handler = IdAssigned;
            if (handler != null && AssignedId.HasValue)
            {
                handler(this, new IdAssignedEventArgs { Id = AssignedId.Value });
            }
        }
    }

    public class MoveFileAction : ServiceAction
    {
        private readonly long elementId;
        private readonly long targetFolderId;
        private readonly bool overwrite;

        public MoveFileAction(long elementId, long targetFolderId, bool overwrite)
        {
            this.elementId = elementId;
            this.targetFolderId = targetFolderId;
            this.overwrite = overwrite;
        }

        internal override void Perform(ActionContext context, ServerState s)
        {
            ElementRecord element = ServerStore.Get(s, elementId);
            ElementRecord target = ServerStore.GetFolder(s, targetFolderId);
            if (!element.ParentId.HasValue || ServerStore.IsInSubtree(s, target.Id, element.Id))
            {
                throw new RSyncException();
            }
            RequireWritePrivilege(context, s, element);
            RequireWritePrivilege(context, s, target);
            ElementRecord existing = ServerStore.Child(s, target.Id, element.Name);
            if (existing != null && existing.Id != element.Id)
            {
                if (!overwrite)
                {
                    throw new RemoteElementAlreadyExistException(string.Join("/", ServerStore.PathParts(s, existing)));
                }
                context.Store.RemoveSubtree(s, existing);
            }
            element.ParentId = target.Id;
            element.Revision++;
        }
    }

    public class ChangeFileNameAction : ServiceAction
    {
        private readonly long elementId;
        private readonly string newName;

        public ChangeFileNameAction(long elementId, string newName)
        {
            this.elementId = elementId;
            this.newName = newName;
        }

        internal override void Perform(ActionContext context, ServerState s)
        {
            ElementRecord element = ServerStore.Get(s, elementId);
            if (!element.ParentId.HasValue || !IBardVisualRemotePath.IsRemotePathPartValid(newName))
            {
                throw new RSyncException();
            }
            RequireWritePrivilege(context, s, element);
            ElementRecord existing = ServerStore.Child(s, element.ParentId.Value, newName);
            if (existing != null && existing.Id != element.Id)
            {
                throw new RemoteElementAlreadyExistException(string.Join("/", ServerStore.PathParts(s, existing)));
            }
            element.Name = newName;
            element.Revision++;
        }
    }

    public class ChangeFileOwnerAction : ServiceAction
    {
        private readonly long elementId;
        private readonly string owner;

        public ChangeFileOwnerAction(long elementId, string owner)
        {
            this.elementId = elementId;
            this.owner = owner;
        }

        internal override void Perform(ActionContext context, ServerState s)
        {
            ElementRecord element = ServerStore.Get(s, elementId);
            if (!string.Equals(element.Owner, context.Login, StringComparison.OrdinalIgnoreCase) && !Account(context, s).IsAdmin)
            {
                throw new FileAccessDeniedException();
            }
            ServerStore.Account(s, owner);
            element.Owner = owner;
        }
    }

    public class AlterFilePrivilegesAction : ServiceAction
    {
        private readonly long elementId;
        private readonly string groupName;
        private readonly bool groupRead;
        private readonly bool groupWrite;
        private readonly bool othersRead;
        private readonly bool othersWrite;

        public AlterFilePrivilegesAction(long elementId, string groupName, bool groupRead, bool groupWrite, bool othersRead, bool othersWrite)
        {
            this.elementId = elementId;
            this.groupName = groupName;
            this.groupRead = groupRead;
            this.groupWrite = groupWrite;
            this.othersRead = othersRead;
            this.othersWrite = othersWrite;
        }

        internal override void Perform(ActionContext context, ServerState s)
        {
            ElementRecord element = ServerStore.Get(s, elementId);
            if (!string.Equals(element.Owner, context.Login, StringComparison.OrdinalIgnoreCase) && !Account(context, s).IsAdmin)
            {
                throw new FileAccessDeniedException();
            }
            element.GroupName = groupName;
            element.GroupRead = groupRead;
            element.GroupWrite = groupWrite;
            element.OthersRead = othersRead;
            element.OthersWrite = othersWrite;
        }
    }

    public class RemoveAction : ServiceAction, IRemoveAction
    {
        private readonly List<long> elementIds;

        public RemoveAction(ICollection<long> elementIds)
        {
            this.elementIds = elementIds.ToList();
        }

        internal override void Perform(ActionContext context, ServerState s)
        {
            foreach (long id in elementIds)
            {
                ElementRecord element = ServerStore.Find(s, id);
                if (element == null)
                {
                    continue;
                }
                if (!element.ParentId.HasValue)
                {
                    throw new FileAccessDeniedException();
                }
                RequireWritePrivilege(context, s, element);
                context.Store.RemoveSubtree(s, element);
            }
        }
    }

    public class RevisionCheckedDeleteAction : ServiceAction
    {
        private readonly long elementId;
        private readonly long revision;

        public RevisionCheckedDeleteAction(long elementId, long revision)
        {
            this.elementId = elementId;
            this.revision = revision;
        }

        internal override void Perform(ActionContext context, ServerState s)
        {
            ElementRecord element = ServerStore.Get(s, elementId);
            if (element.Revision != revision)
            {
                throw new FileRevisionMismatchException();
            }
            if (element.IsFolder && s.Elements.Any(e => e.ParentId == element.Id))
            {
                throw new RecursiveDeleteNotSupportedException();
            }
            if (!element.ParentId.HasValue)
            {
                throw new FileAccessDeniedException();
            }
            RequireWritePrivilege(context, s, element);
            context.Store.RemoveSubtree(s, element);
        }
    }
}
