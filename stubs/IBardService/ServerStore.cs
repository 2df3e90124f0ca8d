// Stand-in for the IBard service (its web services, Spring API, rsync server and sign-in):
// the state of one server folder, shared by every IBardServer opened over that folder in this process
// and persisted in the folder (state.bin; file contents in contents/, previous versions in versions/).
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.RemoteCommunication.Exceptions.RSyncExceptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;

namespace IBardService
{
    internal sealed class ServerStore
    {
        private static readonly Dictionary<string, ServerStore> registry = new Dictionary<string, ServerStore>(StringComparer.Ordinal);
        private static readonly object registryLock = new object();

        private readonly object sync = new object();
        private ServerState state;
        private DateTime loadedStamp;
        private long loadedLength = -1;

        private ServerStore(string directory)
        {
            Directory = directory;
            System.IO.Directory.CreateDirectory(directory);
            System.IO.Directory.CreateDirectory(ContentsDirectory);
            System.IO.Directory.CreateDirectory(VersionsDirectory);
        }

        public static ServerStore Open(string directory)
        {
            if (string.IsNullOrEmpty(directory))
            {
                throw new ArgumentException("The server directory is required.", "directory");
            }
            string fullPath = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
            lock (registryLock)
            {
                ServerStore store;
                if (!registry.TryGetValue(fullPath, out store))
                {
                    store = new ServerStore(fullPath);
                    registry.Add(fullPath, store);
                }
                return store;
            }
        }

        public string Directory { get; private set; }

        private string StateFile
        {
            get { return Path.Combine(Directory, "state.bin"); }
        }

        private string ContentsDirectory
        {
            get { return Path.Combine(Directory, "contents"); }
        }

        private string VersionsDirectory
        {
            get { return Path.Combine(Directory, "versions"); }
        }

        public string ContentPath(long elementId)
        {
            return Path.Combine(ContentsDirectory, elementId + ".dat");
        }

        public string VersionPath(long versionId)
        {
            return Path.Combine(VersionsDirectory, versionId + ".dat");
        }

        /// <summary>Answers a query from the current state.</summary>
        public T Read<T>(Func<ServerState, T> query)
        {
            lock (sync)
            {
                Reload(false);
                return query(state);
            }
        }

        /// <summary>Changes the state and persists it; a failed change leaves the persisted state as it was.</summary>
        public T Change<T>(Func<ServerState, T> change)
        {
            lock (sync)
            {
                Reload(false);
                T result;
                try
                {
                    result = change(state);
                }
                catch
                {
                    Reload(true);
                    throw;
                }
                Save();
                return result;
            }
        }

        public void Change(Action<ServerState> change)
        {
            Change<object>(s =>
            {
                change(s);
                return null;
            });
        }

        public void ForceReload()
        {
            lock (sync)
            {
                Reload(true);
            }
        }

        private void Reload(bool force)
        {
            var info = new FileInfo(StateFile);
            if (!info.Exists)
            {
                if (state == null || force)
                {
                    state = new ServerState();
                }
                return;
            }
            if (!force && state != null && info.LastWriteTimeUtc == loadedStamp && info.Length == loadedLength)
            {
                return;
            }
            using (var stream = new FileStream(StateFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                state = (ServerState)new BinaryFormatter().Deserialize(stream);
            }
            loadedStamp = info.LastWriteTimeUtc;
            loadedLength = info.Length;
        }

        private void Save()
        {
            string temp = StateFile + ".tmp";
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                new BinaryFormatter().Serialize(stream, state);
            }
            if (File.Exists(StateFile))
            {
                File.Delete(StateFile);
            }
            File.Move(temp, StateFile);
            var info = new FileInfo(StateFile);
            loadedStamp = info.LastWriteTimeUtc;
            loadedLength = info.Length;
        }

        // ---- tree helpers (called under the lock with the current state) ----

        public static ElementRecord Find(ServerState s, long id)
        {
            return s.Elements.FirstOrDefault(e => e.Id == s.Stored(id));
        }

        public static ElementRecord Get(ServerState s, long id)
        {
            ElementRecord element = Find(s, id);
            if (element == null)
            {
                throw new RSyncException();
            }
            return element;
        }

        public static ElementRecord GetFolder(ServerState s, long id)
        {
            ElementRecord element = Get(s, id);
            if (!element.IsFolder)
            {
                throw new RSyncException();
            }
            return element;
        }

        public static List<ElementRecord> Children(ServerState s, long folderId)
        {
            return s.Elements.Where(e => e.ParentId == s.Stored(folderId)).OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static ElementRecord Child(ServerState s, long folderId, string name)
        {
            return s.Elements.FirstOrDefault(e => e.ParentId == s.Stored(folderId) && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static IEnumerable<ElementRecord> Ancestors(ServerState s, ElementRecord element, bool includeSelf)
        {
            ElementRecord current = includeSelf ? element : (element.ParentId.HasValue ? Find(s, element.ParentId.Value) : null);
            while (current != null)
            {
                yield return current;
                current = current.ParentId.HasValue ? Find(s, current.ParentId.Value) : null;
            }
        }

        public static List<ElementRecord> Subtree(ServerState s, ElementRecord element)
        {
            var result = new List<ElementRecord>();
            var pending = new Stack<ElementRecord>();
            pending.Push(element);
            while (pending.Count > 0)
            {
                ElementRecord current = pending.Pop();
                result.Add(current);
                if (current.IsFolder)
                {
                    foreach (ElementRecord child in s.Elements.Where(e => e.ParentId == current.Id))
                    {
                        pending.Push(child);
                    }
                }
            }
            return result;
        }

        public static bool IsInSubtree(ServerState s, long elementId, long subtreeRootId)
        {
            ElementRecord element = Find(s, elementId);
            return element != null && Ancestors(s, element, true).Any(a => a.Id == subtreeRootId);
        }

        public static string[] PathParts(ServerState s, ElementRecord element)
        {
            return Ancestors(s, element, true).Select(e => e.Name).Reverse().ToArray();
        }

        /// <summary>Resolves a remote path (first part: the user folder's name) to an element, or null.</summary>
        public static ElementRecord Resolve(ServerState s, AccountRecord account, string fullPath)
        {
            string[] parts = (fullPath ?? string.Empty).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return null;
            }
            ElementRecord current = RootChildren(s, account).FirstOrDefault(e => string.Equals(e.Name, parts[0], StringComparison.OrdinalIgnoreCase));
            for (int i = 1; i < parts.Length && current != null; i++)
            {
                current = Child(s, current.Id, parts[i]);
            }
            return current;
        }

        /// <summary>The account's user folder and the user folder of each owner who shared something with the account.</summary>
        public static IEnumerable<ElementRecord> RootChildren(ServerState s, AccountRecord account)
        {
            return s.Elements.Where(e => !e.ParentId.HasValue && IsVisible(s, e, account));
        }

        /// <summary>Whether the account sees the element: it is in the account's user folder, in something shared
        /// with the account, or on the way to it.</summary>
        public static bool IsVisible(ServerState s, ElementRecord element, AccountRecord account)
        {
            Func<ElementRecord, bool> shared = e => e.Shares.Any(sh => string.Equals(sh.UserLogin, account.Login, StringComparison.OrdinalIgnoreCase));
            return Ancestors(s, element, true).Any(e => e.Id == account.UserFolderId || shared(e)) || Subtree(s, element).Any(shared);
        }

        public static AccountRecord Account(ServerState s, string login)
        {
            AccountRecord account = s.Accounts.FirstOrDefault(a => string.Equals(a.Login, login, StringComparison.OrdinalIgnoreCase));
            if (account == null)
            {
                throw new RSyncException();
            }
            return account;
        }

        public static ElementRecord NewElement(ServerState s, long? parentId, string name, bool isFolder, string owner, EncryptionType encryption)
        {
            DateTime now = DateTime.UtcNow;
            var element = new ElementRecord
            {
                Id = s.NewId(),
                Name = name,
                ParentId = parentId,
                IsFolder = isFolder,
                Owner = owner,
                CreationTime = now,
                LastWriteTime = now,
                Revision = 1,
                Encryption = encryption,
            };
            s.Elements.Add(element);
            return element;
        }

        public static bool IsVersioningOn(ServerState s, ElementRecord element)
        {
            return Ancestors(s, element, true).Any(e => e.IsVersioned);
        }

        public static bool IsUnderRoot(ServerState s, ElementRecord element)
        {
            return Ancestors(s, element, true).Any(e => s.Roots.Any(r => r.FolderId == e.Id));
        }

        public static bool HasWritePrivilege(ServerState s, ElementRecord element, string login)
        {
            AccountRecord account = s.Accounts.FirstOrDefault(a => string.Equals(a.Login, login, StringComparison.OrdinalIgnoreCase));
            foreach (ElementRecord e in Ancestors(s, element, true))
            {
                if (string.Equals(e.Owner, login, StringComparison.OrdinalIgnoreCase) || e.OthersWrite)
                {
                    return true;
                }
                if (e.Shares.Any(sh => sh.Write && string.Equals(sh.UserLogin, login, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
                if (e.GroupWrite && account != null && e.GroupName != null && account.Groups.Contains(e.GroupName))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Removes elements with their subtrees, their contents, versions, roots and outside sharings.</summary>
        public void RemoveSubtree(ServerState s, ElementRecord element)
        {
            foreach (ElementRecord removed in Subtree(s, element))
            {
                s.Elements.Remove(removed);
                s.Roots.RemoveAll(r => r.FolderId == removed.Id);
                s.SharingsOutside.RemoveAll(o => o.FileId == removed.Id);
                DeleteFile(ContentPath(removed.Id));
                foreach (VersionRecord version in removed.Versions)
                {
                    DeleteFile(VersionPath(version.Id));
                }
            }
        }

        public void RemovePreviousVersions(ElementRecord element, long? versionId)
        {
            foreach (VersionRecord version in element.Versions.Where(v => !versionId.HasValue || v.Id == versionId.Value).ToList())
            {
                element.Versions.Remove(version);
                DeleteFile(VersionPath(version.Id));
            }
        }

        private static void DeleteFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>Finds or makes a folder below a parent, marked with a special type.</summary>
        public static ElementRecord FindOrMakeFolder(ServerState s, long parentId, string name, string owner, SpecialFileType? special)
        {
            ElementRecord folder = Child(s, parentId, name);
            if (folder == null)
            {
                folder = NewElement(s, parentId, name, true, owner, EncryptionType.None);
                folder.Special = special;
            }
            else if (!folder.IsFolder)
            {
                throw new RSyncException();
            }
            return folder;
        }
    }

    /// <summary>The store as one signed-in login sees it (ServerState.SeenBy).</summary>
    internal sealed class LoginStore
    {
        private readonly ServerStore store;
        private readonly string login;

        public LoginStore(ServerStore store, string login)
        {
            this.store = store;
            this.login = login;
        }

        public T Read<T>(Func<ServerState, T> query)
        {
            return store.Read(s => query(s.SeenBy(login)));
        }

        public T Change<T>(Func<ServerState, T> change)
        {
            return store.Change(s => change(s.SeenBy(login)));
        }

        public void Change(Action<ServerState> change)
        {
            store.Change(s => change(s.SeenBy(login)));
        }

        public void ForceReload()
        {
            store.ForceReload();
        }
    }
}
