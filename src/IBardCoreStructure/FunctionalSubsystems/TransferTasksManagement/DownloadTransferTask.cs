/*
 * Downloads one remote file or folder, or one earlier version of a file, into the local path as
 * this task's Transfer override. Transfer holds the download lock for the whole step, raises
 * SynchronizationLockAcquired, and looks the element up. It then either creates a folder or passes
 * the file to DownloadFile, which writes the decrypted content to a temporary file and swaps it
 * in.
 */
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.RemoteCommunication.RSync;
using System;
using System.IO;
using Utils;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    /// <summary>
    /// Downloads one remote element (or one previous version of a file) to a local path, holding the download lock of
    /// the remote path meanwhile: a folder is created, a file's bytes are read (through the decorator of its encryption)
    /// into a temporary file next to the target, which then replaces the target. An existing target is replaced only
    /// when the overwrite decision provider says so (a download for immediate use replaces it without asking).
    /// </summary>
    public class DownloadTransferTask : TransferTask, IDownloadTransferTask
    {
        private readonly IDownloadOverwriteDecisionProvider overwriteProvider;
        private readonly GuiProviderContext guiCtx;
        private readonly IRemoteFileVersionData version;
        private readonly IRSyncConnector rsyncConnector;
        private readonly IStreamDecoratorProviderFactory decoratorFactory;
        private readonly ISynchronizationDatabaseHandlesManager handlesManager;
        /// <summary>
        /// Resolves the remote path to its current element data; a null result means the element is
        /// missing.
        /// </summary>
        private readonly RemoteElementLocator locator;

        public DownloadTransferTask(IBardVisualRemotePath remotePath, IBardLocalPath localPath, IRemoteFileVersionData version,
            IDownloadOverwriteDecisionProvider overwriteProvider, TransferAction action, int priority, GuiProviderContext guiCtx,
            IRSyncConnector rsyncConnector, IStreamDecoratorProviderFactory decoratorFactory, ISynchronizationDatabaseHandlesManager handlesManager,
            RemoteElementLocator locator, ILoggedUserContext loggedUserContext)
            : base(remotePath, localPath, priority, loggedUserContext)
        {
            this.version = version;
            this.overwriteProvider = overwriteProvider;
            this.guiCtx = guiCtx;
            this.rsyncConnector = rsyncConnector;
            this.decoratorFactory = decoratorFactory;
            this.handlesManager = handlesManager;
            this.locator = locator;
            Action = action;
        }

        /// <summary>
        /// Raised after the lock is taken and before any lookup or write, so a subscriber runs
        /// while the lock is held.
        /// </summary>
        public event EventHandler<SynchronizationLockAcquiredEventArgs> SynchronizationLockAcquired;

        public TransferAction Action { get; private set; }

        protected override bool Transfer()
        {
            // A null handles manager gives using a null resource, which C# skips on dispose, so
            // the transfer then runs without any lock.
            using (handlesManager == null ? null : handlesManager.AcquireDownloadTransferLock(RemotePath))
            {
                EventHandler<SynchronizationLockAcquiredEventArgs> handler = SynchronizationLockAcquired;
                if (handler != null)
                {
                    handler(this, new SynchronizationLockAcquiredEventArgs());
                }
                IRemoteFileData element = locator.Find(RemotePath);
                if (element == null)
                {
                    throw new FileNotFoundException("The remote element was not found: " + RemotePath.FullPath);
                }
                if (element.IsFolder)
                {
                    if (version != null)
                    {
                        throw new InvalidOperationException("A folder has no previous versions: " + RemotePath.FullPath);
                    }
                    // CreateDirectory also creates missing parents and does nothing if the folder
                    // already exists.
                    Directory.CreateDirectory(LocalPath.FullPath);
                    return true;
                }
                return DownloadFile(element);
            }
        }

        private bool DownloadFile(IRemoteFileData element)
        {
            string target = LocalPath.FullPath;
            if (Directory.Exists(target))
            {
                throw new IOException("A folder is in the way of the downloaded file: " + target);
            }
            // The existing target is kept, and false returned, unless the action is
            // DownloadForImmediateUse or a provider is present and answers yes; a null provider
            // thus never overwrites.
            if (File.Exists(target) && Action != TransferAction.DownloadForImmediateUse
                && (overwriteProvider == null || !overwriteProvider.ShouldOverwrite(guiCtx, target)))
            {
                return false;
            }
            string folder = Path.GetDirectoryName(target);
            Directory.CreateDirectory(folder);
            // For a target C:\a\report.txt this gives C:\a\.report.txt.<32 hex digits>.download;
            // the N format drops the dashes, and staying in the target folder keeps the final move
            // on one volume.
            string temporary = Path.Combine(folder, "." + Path.GetFileName(target) + "." + Guid.NewGuid().ToString("N") + ".download");
            try
            {
                StreamDecoratorProvider decorator = decoratorFactory.GetProvider(element.Encryption);
                // A null version id asks for the current content; both streams are closed before
                // the timestamp is set and the file moved.
                using (Stream content = decorator.Decrypt(rsyncConnector.DownloadFileContent(element.Id, version == null ? (long?)null : version.Id)))
                using (FileStream file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write))
                {
                    content.CopyTo(file);
                }
                // Gives the local file the remote modification time of the chosen version, not the
                // time of the download.
                File.SetLastWriteTime(temporary, version == null ? element.LastWriteTime : version.LastWriteTime);
                // File.Move fails when the destination exists, so the old target is deleted first;
                // between these two calls the target briefly does not exist.
                if (File.Exists(target))
                {
                    File.Delete(target);
                }
                File.Move(temporary, target);
            }
            finally
            {
                // After a successful move the temporary path no longer exists, so this only
                // removes a partial file left by a failed read, write or move.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
            return true;
        }
    }
}
