/*
 * Run checks that the root's remote folder exists, opens a source connection, keeps it with the
 * default filter and an upload description in fields, then descends from the root to the start
 * folder, making missing remote folders on the way. SynchronizeFolder handles that folder and
 * recurses into its subfolders, deciding each file, subfolder and remote-only element on its own.
 * Every transfer goes through RunTransfer, which blocks until the transfer ends and turns a
 * timeout or an unfinished status into an exception. Guard catches each element's exception,
 * counts it in Failed and moves on. The private methods read the fields Run sets, so they work
 * only inside a Run.
 */
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.RSync;
using IBardRemoteActions.Utils;
using IBardCoreStructure.HighLevelLogic.GUI;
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
    /// needed), each as an upload task of the transfers run at once; a two-way root also brings down remote files that are new or newer than an unchanged local copy,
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
        private readonly ITransferTasksManager transfersManager;
        private readonly ITransferTasksFactory transfersFactory;
        private readonly TimeSpan transferTimeout;
        private readonly ISynchronizationRoot root;
        private readonly bool twoWay;
        /// <summary>
        /// connection, filter and description are set at the start of each Run and read by the
        /// private methods; the connection is disposed when Run leaves its using block.
        /// </summary>
        private ISourceConnection connection;
        private IFilter filter;
        private RemoteFileDescription description;

        /// <summary>
        /// Only stores its arguments; the root and the two-way flag stay fixed for the life of the
        /// instance, while the per-pass state is set by Run.
        /// </summary>
        public SynchronizationWalker(ISynchronizationDatabase database, SynchronizationDatabaseHandlesManager handlesManager,
            ISourceAccessManager sourceAccessManager, IRemoteDataProvider remoteDataProvider, IRSyncConnector rsyncConnector,
            IActionsAbstractFactory actionsFactory, ITransferTasksManager transfersManager, ITransferTasksFactory transfersFactory,
            TimeSpan transferTimeout, ISynchronizationRoot root, bool twoWay)
        {
            this.transfersManager = transfersManager;
            this.transfersFactory = transfersFactory;
            this.transferTimeout = transferTimeout;
            this.database = database;
            this.handlesManager = handlesManager;
            this.sourceAccessManager = sourceAccessManager;
            this.remoteDataProvider = remoteDataProvider;
            this.rsyncConnector = rsyncConnector;
            this.actionsFactory = actionsFactory;
            this.root = root;
            this.twoWay = twoWay;
        }

        /// <summary>
        /// The four counters add up over every Run on the same instance; nothing resets them.
        /// </summary>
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
            // The remote root is checked before the connection is opened, so a missing remote
            // root, or one that is a file, throws ElementNotFoundException without touching the
            // disk.
            IRemoteFileData remoteRoot = new RemoteElementLocator(remoteDataProvider).Find(root.TargetRemotePath);
            if (remoteRoot == null || !remoteRoot.IsFolder)
            {
                throw new ElementNotFoundException("The remote folder " + root.TargetRemotePath + " of the root " + root.LocalPath + " is missing");
            }
            using (connection = sourceAccessManager.CreateConnection(root.LocalPath))
            {
                filter = database.GetDefaultFilter();
                // Every upload of this pass, files and folders alike, uses the remote root's
                // encryption setting.
                description = new RemoteFileDescription(remoteRoot.Encryption, false, false);
                if (connection.GetStatus(root.LocalPath) != LocalElementStatus.Directory)
                {
                    throw new DirectoryNotFoundException("The synchronization root " + root.LocalPath + " is not a folder on the disk");
                }
                IBardLocalPath localFolder = root.LocalPath;
                IBardVisualRemotePath remoteFolder = root.TargetRemotePath;
                long folderId = remoteRoot.Id;
                // Example: root C:\Sync and start C:\Sync\a\b.txt give the parts a and b.txt. a is
                // a folder, so its remote folder is found or made and the walk moves into it.
                // b.txt is not a folder, so the loop stops and C:\Sync\a is synchronized.
                foreach (string part in RelativeParts(startPath))
                {
                    IBardLocalPath next = localFolder.Combine(part);
                    if (connection.GetStatus(next) != LocalElementStatus.Directory)
                    {
                        break;
                    }
                    // Each level lists the current remote folder's children anew, because that
                    // folder may have been made by the previous step.
                    folderId = EnsureRemoteFolder(connection.GetInfo(next), remoteFolder, folderId, remoteDataProvider.GetChildren(folderId));
                    localFolder = next;
                    remoteFolder = remoteFolder.Combine(part);
                }
                SynchronizeFolder(localFolder, remoteFolder, folderId);
            }
        }

        private IEnumerable<string> RelativeParts(IBardLocalPath startPath)
        {
            // No start path, the root itself, or a path outside the root yields no parts, so Run
            // synchronizes the whole root.
            if (startPath == null || startPath == root.LocalPath || !root.LocalPath.IsAncestorOf(startPath))
            {
                return new string[0];
            }
            // The root's length is cut off and the rest is split on either separator. Dropping
            // empty entries removes the leading separator, so C:\Sync\a\b under C:\Sync gives a
            // and b.
            return startPath.FullPath.Substring(root.LocalPath.FullPath.Length)
                .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
        }

        private void SynchronizeFolder(IBardLocalPath localFolder, IBardVisualRemotePath remoteFolder, long folderId)
        {
            // The remote children are read once into a list; the file lookups, the subfolder
            // checks and the remote-only pass below all use this snapshot.
            List<IRemoteFileData> remoteChildren = remoteDataProvider.GetChildren(folderId).ToList();
            // Every local name is added, including those of ignored or filtered elements and of
            // nested roots, so their remote namesakes are neither downloaded nor removed. Names
            // match regardless of case, so a local doc.txt hides a remote Doc.txt.
            var localNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (IFSInfo file in connection.GetFiles(localFolder))
            {
                string name = file.LocalPath.GetFileName();
                localNames.Add(name);
                if (!IsAllowed(file))
                {
                    continue;
                }
                // Each file runs under its own Guard, so a failure is counted and the next file is
                // still handled.
                Guard(file.LocalPath, () => SynchronizeFile(file, remoteFolder, RemoteElementLocator.FindByName(remoteChildren, name)));
            }

            foreach (IFSDirectoryInfo directory in connection.GetDirectories(localFolder))
            {
                string name = directory.LocalPath.GetFileName();
                localNames.Add(name);
                if (!IsAllowed(directory) || database.GetRootNode(directory.LocalPath) != null)
                {
                    // a root inside this one is synchronized on its own, to its own remote folder
                    continue;
                }
                // The remote folder is made before the recursion, inside the same Guard, so if
                // making it fails the whole subtree is skipped and counted as one failure.
                Guard(directory.LocalPath, () =>
                {
                    long id = EnsureRemoteFolder(directory, remoteFolder, folderId, remoteChildren);
                    SynchronizeFolder(directory.LocalPath, remoteFolder.Combine(name), id);
                });
            }

            if (twoWay)
            {
                // Only two-way roots act on remote children that have no local file or folder of
                // the same name.
                foreach (IRemoteFileData remote in remoteChildren.Where(r => !localNames.Contains(r.Name)))
                {
                    IRemoteFileData current = remote;
                    Guard(localFolder.Combine(current.Name), () => SynchronizeRemoteOnly(current, localFolder.Combine(current.Name), remoteFolder.Combine(current.Name)));
                }
            }

            // After the remote-only pass, records of synchronized elements that no longer exist on
            // the disk are dropped. In a one-way root this is all a local deletion does, and the
            // remote copy stays.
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

            // The folder is recorded last, so its date is read after any downloads or new
            // subfolders have changed it.
            RecordFolder(localFolder, remoteFolder);
        }

        private void SynchronizeFile(IFSInfo file, IBardVisualRemotePath remoteFolder, IRemoteFileData remote)
        {
            IBardVisualRemotePath remotePath = remoteFolder.Combine(file.LocalPath.GetFileName());
            // A remote folder with the file's name throws; Guard counts it and the file is left as
            // it is.
            if (remote != null && remote.IsFolder)
            {
                throw new IOException("A remote folder has the name of the local file " + file.LocalPath);
            }
            ISynchronizedElement known = database.GetElementData(file.LocalPath);
            bool unknown = known == null || known.Status != SynchronizationStatus.Synchronized;
            // The recorded date is the one Upload or Download stored, so exact equality means the
            // file has not been written since.
            bool changedLocally = !unknown && known.ModificationDate != file.LastWriteTime;

            // In a two-way root, a known, unchanged file whose remote copy is 2 s newer is
            // downloaded. A file changed locally is uploaded even if the remote copy is newer too.
            // A known, unchanged file with a remote copy is left alone. A missing remote copy is
            // uploaded again.
            if (twoWay && remote != null && !unknown && !changedLocally && IsNewer(remote.LastWriteTime, file.LastWriteTime))
            {
                Download(remote, file.LocalPath, remotePath);
            }
            else if (unknown || changedLocally || remote == null)
            {
                Upload(file, remoteFolder);
            }
        }

        // A remote element with no local counterpart (two-way roots only).
        private void SynchronizeRemoteOnly(IRemoteFileData remote, IBardLocalPath localPath, IBardVisualRemotePath remotePath)
        {
            // Ignored paths are left alone in both directions.
            if (database.IsIgnored(localPath))
            {
                return;
            }
            if (database.IsSynchronized(localPath))
            {
                // synchronized before and deleted on the disk since: the deletion goes to the remote folder
                using (handlesManager.AcquireSynchronizationWalkerElementLock(remotePath))
                {
                    // Each removal gets its own single-action session, which is closed before the
                    // record is forgotten.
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
                // The folder is made on the disk through System.IO, not the source connection. The
                // recursion finds no local names in it, so every remote child is downloaded,
                // unless it is ignored or marked synchronized.
                Directory.CreateDirectory(localPath.FullPath);
                SynchronizeFolder(localPath, remotePath, remote.Id);
            }
            else
            {
                Download(remote, localPath, remotePath);
            }
        }

        private void Upload(IFSInfo file, IBardVisualRemotePath remoteFolder)
        {
            // the date read before the content: a change during the upload is sent by the next pass
            DateTime diskDate = file.LastWriteTime;
            // RunTransfer throws unless the upload completed, so the record and the counter below
            // follow only a finished upload.
            ITransferTask task = RunTransfer(transfersFactory.CreateUploadTask(file.LocalPath, file, remoteFolder, file.LocalPath.GetFileName(),
                TransferAction.Upload, AddItemEffect.CopyItem, null, description, false, transfersManager.GetUploadToken(), 0, null, DateTime.Now));
            // The lock and the record use the remote path the task reports.
            using (handlesManager.AcquireSynchronizationWalkerElementLock(task.RemotePath))
            {
                database.TurnOnSynchronizationOnIgnoredElement(file.LocalPath, task.RemotePath, LastTransferStatus.Succeeded, diskDate);
            }
            Uploaded++;
        }

        private void Download(IRemoteFileData remote, IBardLocalPath localPath, IBardVisualRemotePath remotePath)
        {
            RunTransfer(transfersFactory.CreateDownloadTask(remotePath, localPath, new DownloadOverwriteDecisionProvider(null, true),
                TransferAction.Download, 0, GuiProviderContext.InteractiveGui));
            using (handlesManager.AcquireSynchronizationWalkerElementLock(remotePath))
            {
                // The date is read from the disk after the download, so the next pass sees the
                // file as unchanged locally.
                database.TurnOnSynchronizationOnIgnoredElement(localPath, remotePath, LastTransferStatus.Succeeded, File.GetLastWriteTime(localPath.FullPath));
            }
            Downloaded++;
        }

        private ITransferTask RunTransfer(ITransferTask task)
        {
            ITransferSession session = transfersManager.ExecuteTaskImmediately(task);
            // Waits at most transferTimeout; when that time runs out it throws without waiting
            // further for the session.
            if (!session.WaitForCompletion(transferTimeout))
            {
                throw new TimeoutException("The transfer of " + task.LocalPath + " did not end in " + transferTimeout);
            }
            if (task.Status != TransferStatus.Completed)
            {
                // The task's error becomes the inner exception only when the task is a
                // TransferTask; otherwise there is none.
                var transferTask = task as TransferTask;
                throw new IOException("The transfer of " + task.LocalPath + " ended " + task.Status, transferTask == null ? null : transferTask.Error);
            }
            return task;
        }

        // The remote folder of a local folder: the existing one of its name, or one made by an upload task.
        private long EnsureRemoteFolder(IFSInfo directory, IBardVisualRemotePath remoteParent, long parentId, IEnumerable<IRemoteFileData> siblings)
        {
            string name = directory.LocalPath.GetFileName();
            // siblings is a fresh listing of the parent when called from Run, and the folder's
            // snapshot when called from SynchronizeFolder.
            IRemoteFileData existing = RemoteElementLocator.FindByName(siblings, name);
            if (existing == null)
            {
                RunTransfer(transfersFactory.CreateUploadTask(directory.LocalPath, directory, remoteParent, name, TransferAction.Upload,
                    AddItemEffect.CopyItem, null, description, false, transfersManager.GetUploadToken(), 0, null, DateTime.Now));
                // The siblings passed in were listed before the upload, so the parent is listed
                // again to get the new folder's id.
                existing = RemoteElementLocator.FindByName(remoteDataProvider.GetChildren(parentId), name);
                if (existing == null)
                {
                    throw new IOException("The remote folder " + remoteParent.Combine(name) + " was not made");
                }
            }
            // A remote file found under the folder's name throws instead of returning an id.
            if (!existing.IsFolder)
            {
                throw new IOException("A remote file has the name of the local folder " + directory.LocalPath);
            }
            return existing.Id;
        }

        private void RecordFolder(IBardLocalPath localFolder, IBardVisualRemotePath remoteFolder)
        {
            DateTime diskDate = Directory.GetLastWriteTime(localFolder.FullPath);
            ISynchronizedElement known = database.GetElementData(localFolder);
            // A record that is synchronized and has the same date, the same remote path and a
            // succeeded last transfer is kept, with no lock taken and nothing written.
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
            // An element passes only if the database does not ignore it and the default filter
            // loaded by Run allows it.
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
                // Every caught exception is counted. A failure deep in a subtree is caught by the
                // nearest Guard, so it counts once.
                Failed++;
                Logger.WriteText("Synchronization of {0} failed", new object[] { localPath });
                Logger.WriteException(ex);
            }
        }

        private static bool IsNewer(DateTime remoteWriteTime, DateTime localWriteTime)
        {
            // Example: a remote time of 10:00:02 UTC and a local time of 10:00:00.5 differ by 1.5
            // s, which is more than the tolerance, so the remote copy is newer; a difference of
            // exactly 1 s is not. ToUniversalTime treats a local date with no kind as local time.
            return ToUniversal(remoteWriteTime) - localWriteTime.ToUniversalTime() > DateTolerance;
        }

        // The service's dates are UTC; one without a kind is taken as UTC too.
        private static DateTime ToUniversal(DateTime date)
        {
            return date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : DateTime.SpecifyKind(date, DateTimeKind.Utc);
        }
    }
}
