using IBardCommon.Paths;
using IBardCore.Communication.WebServices.Exceptions;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem.Exceptions;
using IBardCoreStructure.FunctionalSubsystems.Exceptions;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.RemoteCommunication.Exceptions.RSyncExceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using Utils;

namespace CFS.Facades
{
    /// <summary>
    /// The cached remote file system. It keeps the listings of the folders it fetched from the
    /// service, keyed by the folders' internal paths (an element's internal id is its database id;
    /// the empty path is the virtual root whose children are the user's folders), and answers from
    /// them. A folder's listing is fetched again on Refresh, after NotifySharingStatusChange /
    /// NotifyChangeInNotSharingParent, and when a looked-up child is missing from it; the listeners
    /// are told which folders changed.
    /// </summary>
    public class FileSystemHandlesManager
    {
        private readonly IRemoteDataProvider remoteDataProvider;
        private readonly object cacheLock = new object();
        private readonly Dictionary<InternalPath, List<IRemoteFileData>> listings = new Dictionary<InternalPath, List<IRemoteFileData>>();
        private readonly List<CacheChangedCallback> listeners = new List<CacheChangedCallback>();
        private volatile bool terminated;

        public FileSystemHandlesManager(IRemoteDataProvider remoteDataProvider)
        {
            if (remoteDataProvider == null)
            {
                throw new ArgumentNullException("remoteDataProvider");
            }
            this.remoteDataProvider = remoteDataProvider;
        }

        public IFileSystemHandle ObtainHandle(InternalPath idPath)
        {
            CheckPath(idPath);
            return new FileSystemHandle(this, idPath);
        }

        public IFileSystemHandle ObtainHandle(IBardVisualRemotePath remotePath)
        {
            if (remotePath == null)
            {
                throw new ArgumentNullException("remotePath");
            }
            var changes = new List<ICacheChangeDescription>();
            InternalPath idPath;
            try
            {
                lock (cacheLock)
                {
                    idPath = ResolveRemotePath(remotePath, changes);
                }
            }
            finally
            {
                NotifyListeners(changes);
            }
            if (idPath == null)
            {
                throw new FileSystemElementNotFoundException(remotePath.FullPath);
            }
            return new FileSystemHandle(this, idPath);
        }

        public void CheckPath(InternalPath idPath)
        {
            if (idPath == null)
            {
                throw new ArgumentNullException("idPath");
            }
            Read(changes => ResolveChain(idPath, changes));
        }

        public void AddChangeListener(CacheChangedCallback listener, ListenerWakeupFrequency frequency)
        {
            if (listener == null)
            {
                throw new ArgumentNullException("listener");
            }
            // InteractiveResponse, the only frequency: listeners are called as soon as a change is known.
            lock (listeners)
            {
                listeners.Add(listener);
            }
        }

        /// <summary>
        /// The sharing of the element at idPath changed: its parent's listing and its own subtree are fetched again.
        /// </summary>
        public void NotifySharingStatusChange(InternalPath idPath)
        {
            if (idPath == null)
            {
                throw new ArgumentNullException("idPath");
            }
            InternalPath parent = idPath.GetParent() ?? idPath;
            Read(changes =>
            {
                ForgetBelow(idPath);
                if (parent != idPath)
                {
                    listings.Remove(idPath);
                }
                RefreshListing(parent, changes);
                changes.Add(new CacheChangeDescription(parent, true));
                return 0;
            });
        }

        /// <summary>
        /// The children of the folder at path changed: its listing is fetched again. When the folder
        /// itself is gone, its nearest existing ancestor is refreshed and reported with its whole subtree.
        /// </summary>
        public void NotifyChangeInNotSharingParent(IBardVisualRemotePath path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }
            Read(changes =>
            {
                IBardVisualRemotePath current = path;
                InternalPath idPath = ResolveRemotePath(current, changes);
                while (idPath == null && current.GetParent() != null)
                {
                    current = current.GetParent();
                    idPath = ResolveRemotePath(current, changes);
                }
                if (idPath == null)
                {
                    idPath = new InternalPath();
                }
                RefreshListing(idPath, changes);
                changes.Add(new CacheChangeDescription(idPath, current != path));
                return 0;
            });
        }

        public void Terminate()
        {
            terminated = true;
            lock (listeners)
            {
                listeners.Clear();
            }
        }

        // ---- used by the handles and the directories ----

        internal IFileSystemElement GetElement(InternalPath idPath)
        {
            return Read(changes =>
            {
                List<IRemoteFileData> chain = ResolveChain(idPath, changes);
                return chain.Count == 0 ? (IFileSystemElement)new CachedDirectory(this, idPath, null) : CreateElement(idPath, chain[chain.Count - 1]);
            });
        }

        internal IBardVisualRemotePath GetRemotePath(InternalPath idPath)
        {
            return Read(changes => new IBardVisualRemotePath(ResolveChain(idPath, changes).Select(data => data.Name).ToArray()));
        }

        internal IList<IFileSystemElement> GetChildren(InternalPath folderPath)
        {
            return Read(changes =>
            {
                List<IRemoteFileData> listing;
                if (!listings.TryGetValue(folderPath, out listing))
                {
                    listing = Fetch(folderPath, changes);
                }
                if (listing == null)
                {
                    throw new CannotRetrieveFolderDataException("Cannot list the remote folder " + folderPath, null);
                }
                return listing.Select(data => CreateElement(folderPath.Combine((ulong)data.Id), data)).ToList();
            });
        }

        /// <summary>
        /// The child of the folder named so (ignoring case), or null; a listing that lacks it is fetched once more.
        /// </summary>
        internal IFileSystemElement FindChild(InternalPath folderPath, string name)
        {
            return Read(changes =>
            {
                IRemoteFileData child = FindChild(folderPath, data => string.Equals(data.Name, name, StringComparison.OrdinalIgnoreCase), changes);
                return child == null ? null : CreateElement(folderPath.Combine((ulong)child.Id), child);
            });
        }

        /// <summary>
        /// Fetches again the listing holding the element at idPath and, for a folder, its own listing.
        /// </summary>
        internal void Refresh(InternalPath idPath)
        {
            Read(changes =>
            {
                InternalPath parent = idPath.GetParent();
                if (parent != null)
                {
                    RefreshListing(parent, changes);
                }
                if (listings.ContainsKey(idPath))
                {
                    RefreshListing(idPath, changes);
                }
                return 0;
            });
        }

        // ---- the cache ----

        private T Read<T>(Func<List<ICacheChangeDescription>, T> read)
        {
            var changes = new List<ICacheChangeDescription>();
            try
            {
                lock (cacheLock)
                {
                    return read(changes);
                }
            }
            finally
            {
                NotifyListeners(changes);
            }
        }

        private IFileSystemElement CreateElement(InternalPath idPath, IRemoteFileData data)
        {
            return data.IsFolder ? (IFileSystemElement)new CachedDirectory(this, idPath, data) : new CachedFile(data);
        }

        /// <summary>
        /// The data of the elements along idPath, from the root's child down; throws when one is missing.
        /// </summary>
        private List<IRemoteFileData> ResolveChain(InternalPath idPath, List<ICacheChangeDescription> changes)
        {
            var chain = new List<IRemoteFileData>();
            var folder = new InternalPath();
            foreach (ulong id in idPath.IdPath)
            {
                if (chain.Count > 0 && !chain[chain.Count - 1].IsFolder)
                {
                    throw new FileSystemElementNotFoundException(idPath.ToString());
                }
                IRemoteFileData child = FindChild(folder, data => data.Id == (long)id, changes);
                if (child == null)
                {
                    throw new FileSystemElementNotFoundException(idPath.ToString());
                }
                chain.Add(child);
                folder = folder.Combine(id);
            }
            return chain;
        }

        /// <summary>
        /// The internal path of the element at remotePath (names looked up from the root, ignoring case), or null.
        /// </summary>
        private InternalPath ResolveRemotePath(IBardVisualRemotePath remotePath, List<ICacheChangeDescription> changes)
        {
            string[] names = remotePath.FullPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var idPath = new InternalPath();
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                IRemoteFileData child = FindChild(idPath, data => string.Equals(data.Name, name, StringComparison.OrdinalIgnoreCase), changes);
                if (child == null || (i < names.Length - 1 && !child.IsFolder))
                {
                    return null;
                }
                idPath = idPath.Combine((ulong)child.Id);
            }
            return idPath;
        }

        /// <summary>
        /// The child of the folder matching, looked up in the cached listing; a listing that lacks it
        /// is fetched once more, since the service may have changed since.
        /// </summary>
        private IRemoteFileData FindChild(InternalPath folderPath, Func<IRemoteFileData, bool> match, List<ICacheChangeDescription> changes)
        {
            List<IRemoteFileData> listing;
            IRemoteFileData child = null;
            if (listings.TryGetValue(folderPath, out listing))
            {
                child = listing.FirstOrDefault(match);
            }
            if (child == null)
            {
                listing = Fetch(folderPath, changes);
                child = listing == null ? null : listing.FirstOrDefault(match);
            }
            return child;
        }

        private void RefreshListing(InternalPath folderPath, List<ICacheChangeDescription> changes)
        {
            Fetch(folderPath, changes);
        }

        /// <summary>
        /// Fetches the folder's listing from the service and keeps it; a changed listing is reported
        /// and the listings kept for children that are gone are dropped. Null when the folder is gone.
        /// </summary>
        private List<IRemoteFileData> Fetch(InternalPath folderPath, List<ICacheChangeDescription> changes)
        {
            List<IRemoteFileData> fresh;
            try
            {
                ICollection<IRemoteFileData> fetched = folderPath.IdPath.Count == 0
                    ? remoteDataProvider.GetRootChildren()
                    : remoteDataProvider.GetChildren((long)folderPath.Last);
                fresh = fetched.ToList();
            }
            catch (RSyncException)
            {
                fresh = null;
            }
            catch (WebServiceFileNotFoundException)
            {
                fresh = null;
            }

            List<IRemoteFileData> old;
            bool known = listings.TryGetValue(folderPath, out old);
            if (fresh == null)
            {
                ForgetBelow(folderPath);
                listings.Remove(folderPath);
                if (known)
                {
                    changes.Add(new CacheChangeDescription(folderPath, true));
                }
                return null;
            }
            listings[folderPath] = fresh;
            if (known && !SameListing(old, fresh))
            {
                foreach (IRemoteFileData gone in old.Where(o => !fresh.Any(f => f.Id == o.Id && f.IsFolder)))
                {
                    InternalPath gonePath = folderPath.Combine((ulong)gone.Id);
                    ForgetBelow(gonePath);
                    listings.Remove(gonePath);
                }
                changes.Add(new CacheChangeDescription(folderPath, false));
            }
            return fresh;
        }

        /// <summary>
        /// Drops the listings kept for the folders strictly below folderPath.
        /// </summary>
        private void ForgetBelow(InternalPath folderPath)
        {
            foreach (InternalPath kept in listings.Keys.Where(k => k != folderPath && folderPath.IsAncestorPathOf(k)).ToList())
            {
                listings.Remove(kept);
            }
        }

        private static bool SameListing(List<IRemoteFileData> a, List<IRemoteFileData> b)
        {
            if (a.Count != b.Count)
            {
                return false;
            }
            var byId = b.ToDictionary(data => data.Id);
            foreach (IRemoteFileData x in a)
            {
                IRemoteFileData y;
                if (!byId.TryGetValue(x.Id, out y) || !SameData(x, y))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool SameData(IRemoteFileData x, IRemoteFileData y)
        {
            return x.Name == y.Name && x.IsFolder == y.IsFolder && x.Size == y.Size
                && x.CreationTime == y.CreationTime && x.LastWriteTime == y.LastWriteTime
                && x.Revision == y.Revision && x.Encryption == y.Encryption && x.IsVersioned == y.IsVersioned
                && x.IsShared == y.IsShared && x.IsDamaged == y.IsDamaged && x.HasWritePrivilege == y.HasWritePrivilege
                && x.IsSynchronized == y.IsSynchronized && x.FileType == y.FileType && x.Owner == y.Owner;
        }

        /// <summary>
        /// Tells the listeners about the changes, on the caller's thread and outside the cache's lock.
        /// </summary>
        private void NotifyListeners(List<ICacheChangeDescription> changes)
        {
            if (changes.Count == 0 || terminated)
            {
                return;
            }
            CacheChangedCallback[] called;
            lock (listeners)
            {
                called = listeners.ToArray();
            }
            var described = changes.Distinct().ToList().AsReadOnly();
            foreach (CacheChangedCallback listener in called)
            {
                try
                {
                    listener(described);
                }
                catch (Exception ex)
                {
                    Logger.WriteException(ex);
                }
            }
        }
    }
}
