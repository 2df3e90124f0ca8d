using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.Actions.Upload;
using IBardCoreStructure.RemoteCommunication.RSync;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utils;
using ZaldaVia.SynchronizationDatabaseWrapper;

namespace IBardCoreStructure.HighLevelLogic.BGSynchronizationManagement
{
    /// <summary>
    /// One pass over (a folder of) a synchronization root. Local files that are new or whose last write time
    /// differs from the one recorded in the database go to the matching remote folder (folders are made as
    /// needed); a two-way root also brings down remote files that are new or newer than an unchanged local copy,
    /// and a file deleted locally since it was synchronized is removed from the remote folder. Every transferred
    /// file and every walked folder is then recorded with its disk modification date; records of elements gone
    /// from the disk are dropped. Each element is written under the synchronization-walker lock of its remote path.
    /// </summary>
    internal sealed class SynchronizationWalker
    {
        // The service keeps dates with less precision than some file systems.
        private static readonly TimeSpan DateTolerance = TimeSpan.FromSeconds(1);

        private readonly ISynchronizationDatabase database;
        private readonly SynchronizationDatabaseHandlesManager handlesManager;
        private readonly ISourceAccessManager sourceAccessManager;
        private readonly IRemoteDataProvider remoteDataProvider;
        private readonly IRSyncConnector rsyncConnector;
        private readonly IActionsAbstractFactory actionsFactory;
        private readonly ISynchronizationRoot root;
        private readonly bool twoWay;
        private ISourceConnection connection;
        private IFilter filter;

        public SynchronizationWalker(ISynchronizationDatabase database, SynchronizationDatabaseHandlesManager handlesManager,
            ISourceAccessManager sourceAccessManager, IRemoteDataProvider remoteDataProvider, IRSyncConnector rsyncConnector,
            IActionsAbstractFactory actionsFactory, ISynchronizationRoot root, bool twoWay)
        {
            this.database = database;
            this.handlesManager = handlesManager;
            this.sourceAccessManager = sourceAccessManager;
            this.remoteDataProvider = remoteDataProvider;
            this.rsyncConnector = rsyncConnector;
            this.actionsFactory = actionsFactory;
            this.root = root;
            this.twoWay = twoWay;
        }

        public int Uploaded { get; private set; }
        public int Downloaded { get; private set; }
        public int RemovedRemotely { get; private set; }
        public int Failed { get; private set; }

        /// <summary>
        /// Synchronizes the folder startPath (the root itself or a path below it; for a file, its folder).
        /// Throws ElementNotFoundException when the root's remote folder is missing.
        /// </summary>
        public void Run(IBardLocalPath startPath)
        {
            IRemoteFileData remoteRoot = RemoteTreeLocator.Find(remoteDataProvider, root.TargetRemotePath);
            if (remoteRoot == null || !remoteRoot.IsFolder)
            {
                throw new ElementNotFoundException("The remote folder " + root.TargetRemotePath + " of the root " + root.LocalPath + " is missing");
            }
            using (connection = sourceAccessManager.CreateConnection(root.LocalPath))
            {
                filter = database.GetDefaultFilter();
                if (connection.GetStatus(root.LocalPath) != LocalElementStatus.Directory)
                {
                    throw new DirectoryNotFoundException("The synchronization root " + root.LocalPath + " is not a folder on the disk");
                }
                IBardLocalPath localFolder = root.LocalPath;
                IBardVisualRemotePath remoteFolder = root.TargetRemotePath;
                long folderId = remoteRoot.Id;
                foreach (string part in RelativeParts(startPath))
                {
                    IBardLocalPath next = localFolder.Combine(part);
                    if (connection.GetStatus(next) != LocalElementStatus.Directory)
                    {
                        break;
                    }
                    folderId = EnsureRemoteFolder(folderId, part, remoteDataProvider.GetChildren(folderId));
                    localFolder = next;
                    remoteFolder = remoteFolder.Combine(part);
                }
                SynchronizeFolder(localFolder, remoteFolder, folderId);
            }
        }

        private IEnumerable<string> RelativeParts(IBardLocalPath startPath)
        {
            if (startPath == null || startPath == root.LocalPath || !root.LocalPath.IsAncestorOf(startPath))
            {
                return new string[0];
            }
            return startPath.FullPath.Substring(root.LocalPath.FullPath.Length)
                .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
        }

        private void SynchronizeFolder(IBardLocalPath localFolder, IBardVisualRemotePath remoteFolder, long folderId)
        {
            List<IRemoteFileData> remoteChildren = remoteDataProvider.GetChildren(folderId).ToList();
            var localNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (IFSInfo file in connection.GetFiles(localFolder))
            {
                string name = file.LocalPath.GetFileName();
                localNames.Add(name);
                if (!IsAllowed(file))
                {
                    continue;
                }
                Guard(file.LocalPath, () => SynchronizeFile(file, remoteFolder.Combine(name), folderId, RemoteTreeLocator.FindByName(remoteChildren, name)));
            }

            foreach (IFSDirectoryInfo directory in connection.GetDirectories(localFolder))
            {
                string name = directory.LocalPath.GetFileName();
                localNames.Add(name);
                if (!IsAllowed(directory))
                {
                    continue;
                }
                Guard(directory.LocalPath, () =>
                {
                    long id = EnsureRemoteFolder(folderId, name, remoteChildren);
                    SynchronizeFolder(directory.LocalPath, remoteFolder.Combine(name), id);
                });
            }

            if (twoWay)
            {
                foreach (IRemoteFileData remote in remoteChildren.Where(r => !localNames.Contains(r.Name)))
                {
                    IRemoteFileData current = remote;
                    Guard(localFolder.Combine(current.Name), () => SynchronizeRemoteOnly(current, localFolder.Combine(current.Name), remoteFolder.Combine(current.Name)));
                }
            }

            foreach (ISynchronizedElement element in database.GetChildElements(localFolder))
            {
                if (element.Status == SynchronizationStatus.Synchronized && connection.GetStatus(element.LocalPath) == LocalElementStatus.NotExists)
                {
                    using (handlesManager.AcquireSynchronizationWalkerElementLock(element.RemotePath))
                    {
                        database.ForgetElement(element.LocalPath);
                    }
                }
            }

            RecordFolder(localFolder, remoteFolder);
        }

        private void SynchronizeFile(IFSInfo file, IBardVisualRemotePath remotePath, long folderId, IRemoteFileData remote)
        {
            if (remote != null && remote.IsFolder)
            {
                throw new IOException("A remote folder has the name of the local file " + file.LocalPath);
            }
            ISynchronizedElement known = database.GetElementData(file.LocalPath);
            bool unknown = known == null || known.Status != SynchronizationStatus.Synchronized;
            bool changedLocally = !unknown && known.ModificationDate != file.LastWriteTime;

            if (twoWay && remote != null && !changedLocally && IsNewer(remote.LastWriteTime, file.LastWriteTime))
            {
                Download(remote, file.LocalPath, remotePath);
            }
            else if (unknown || changedLocally || remote == null)
            {
                Upload(file, remotePath, folderId);
            }
        }

        // A remote element with no local counterpart (two-way roots only).
        private void SynchronizeRemoteOnly(IRemoteFileData remote, IBardLocalPath localPath, IBardVisualRemotePath remotePath)
        {
            if (database.IsIgnored(localPath))
            {
                return;
            }
            if (database.IsSynchronized(localPath))
            {
                // synchronized before and deleted on the disk since: the deletion goes to the remote folder
                using (handlesManager.AcquireSynchronizationWalkerElementLock(remotePath))
                {
                    using (IRemoteActionSession session = rsyncConnector.CreateSingleActionSession())
                    {
                        session.PerformAction(actionsFactory.CreateRemoveAction(new[] { remote.Id }));
                    }
                    database.ForgetElement(localPath);
                }
                RemovedRemotely++;
                return;
            }
            if (remote.IsFolder)
            {
                Directory.CreateDirectory(localPath.FullPath);
                SynchronizeFolder(localPath, remotePath, remote.Id);
            }
            else
            {
                Download(remote, localPath, remotePath);
            }
        }

        private void Upload(IFSInfo file, IBardVisualRemotePath remotePath, long folderId)
        {
            using (handlesManager.AcquireSynchronizationWalkerElementLock(remotePath))
            {
                // the date read before the content: a change during the upload is sent by the next pass
                DateTime diskDate = file.LastWriteTime;
                using (var content = new FileStream(file.LocalPath.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    rsyncConnector.UploadFileContent(folderId, file.LocalPath.GetFileName(), content, EncryptionType.None, diskDate.ToUniversalTime());
                }
                database.TurnOnSynchronizationOnIgnoredElement(file.LocalPath, remotePath, LastTransferStatus.Succeeded, diskDate);
            }
            Uploaded++;
        }

        private void Download(IRemoteFileData remote, IBardLocalPath localPath, IBardVisualRemotePath remotePath)
        {
            using (handlesManager.AcquireSynchronizationWalkerElementLock(remotePath))
            {
                string target = localPath.FullPath;
                string temp = target + ".ibard-part";
                try
                {
                    using (Stream source = rsyncConnector.DownloadFileContent(remote.Id, null))
                    using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write))
                    {
                        source.CopyTo(stream);
                    }
                    if (File.Exists(target))
                    {
                        File.Delete(target);
                    }
                    File.Move(temp, target);
                }
                finally
                {
                    if (File.Exists(temp))
                    {
                        File.Delete(temp);
                    }
                }
                File.SetLastWriteTimeUtc(target, ToUniversal(remote.LastWriteTime));
                database.TurnOnSynchronizationOnIgnoredElement(localPath, remotePath, LastTransferStatus.Succeeded, File.GetLastWriteTime(target));
            }
            Downloaded++;
        }

        private long EnsureRemoteFolder(long parentId, string name, IEnumerable<IRemoteFileData> siblings)
        {
            IRemoteFileData existing = RemoteTreeLocator.FindByName(siblings, name);
            if (existing != null)
            {
                if (!existing.IsFolder)
                {
                    throw new IOException("A remote file has the name of the local folder " + name);
                }
                return existing.Id;
            }
            IAddRemoteAction action = actionsFactory.CreateAddNewFolderAction(parentId, name, EncryptionType.None);
            long? id = null;
            action.IdAssigned += (sender, e) => id = e.Id;
            using (IRemoteActionSession session = rsyncConnector.CreateSingleActionSession())
            {
                session.PerformAction(action);
            }
            if (!id.HasValue)
            {
                IRemoteFileData created = RemoteTreeLocator.FindByName(remoteDataProvider.GetChildren(parentId), name);
                if (created == null)
                {
                    throw new IOException("The remote folder " + name + " was not made");
                }
                id = created.Id;
            }
            return id.Value;
        }

        private void RecordFolder(IBardLocalPath localFolder, IBardVisualRemotePath remoteFolder)
        {
            DateTime diskDate = Directory.GetLastWriteTime(localFolder.FullPath);
            ISynchronizedElement known = database.GetElementData(localFolder);
            if (known != null && known.Status == SynchronizationStatus.Synchronized && known.ModificationDate == diskDate
                && known.RemotePath == remoteFolder && ((IRemoteElement)known).LastTransferStatus == LastTransferStatus.Succeeded)
            {
                return;
            }
            using (handlesManager.AcquireSynchronizationWalkerElementLock(remoteFolder))
            {
                database.TurnOnSynchronizationOnIgnoredElement(localFolder, remoteFolder, LastTransferStatus.Succeeded, diskDate);
            }
        }

        private bool IsAllowed(IFSInfo info)
        {
            return !database.IsIgnored(info.LocalPath) && filter.Allow(info.LocalPath, info);
        }

        private void Guard(IBardLocalPath localPath, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Failed++;
                Logger.WriteText("Synchronization of {0} failed", new object[] { localPath });
                Logger.WriteException(ex);
            }
        }

        private static bool IsNewer(DateTime remoteWriteTime, DateTime localWriteTime)
        {
            return ToUniversal(remoteWriteTime) - localWriteTime.ToUniversalTime() > DateTolerance;
        }

        // The service's dates are UTC; one without a kind is taken as UTC too.
        private static DateTime ToUniversal(DateTime date)
        {
            return date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : DateTime.SpecifyKind(date, DateTimeKind.Utc);
        }
    }
}
