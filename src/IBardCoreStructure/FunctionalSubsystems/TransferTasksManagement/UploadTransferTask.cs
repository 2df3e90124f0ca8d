/*
 * Uploads one local element into a remote folder, on whichever thread runs the task. Transfer
 * returns early if the token was invalidated or the user cancelled. Otherwise it resolves the
 * parent folder through the shared locator and looks for an element with the same name there. A
 * folder of that name is reused; a clash between a file and a folder, or a declined overwrite with
 * a name change, picks a free name; otherwise the upload goes ahead under the same name. Folders
 * are created through an add-folder action in a single-action session; file bytes pass through the
 * encryption decorator to the rsync connector. Either way RemoteId records the result.
 */
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.Actions.Upload;
using IBardCoreStructure.RemoteCommunication.RSync;
using System;
using System.IO;
using System.Linq;
using Utils;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    /// <summary>
    /// Uploads one local element into a remote folder: a folder is created there (an existing folder of that name is
    /// kept), a file's bytes are stored (through the decorator of its encryption) as the file or as its new version.
    /// When the target exists the overwrite decision provider decides: overwrite, upload under a free name, or skip.
    /// </summary>
    public class UploadTransferTask : TransferTask, IUploadTransferTask
    {
        private readonly IFSInfo localInfo;
        private readonly IBardVisualRemotePath remoteParent;
        private readonly string remoteName;
        private readonly IUploadOverwriteDecisionProvider overwriteProvider;
        private readonly EncryptionType encryption;
        private readonly ITransferToken token;
        private readonly IRSyncConnector rsyncConnector;
        private readonly IActionsAbstractFactory actionsFactory;
        private readonly IStreamDecoratorProviderFactory decoratorFactory;
        private readonly RemoteElementLocator locator;

        /// <summary>
        /// RemotePath starts as the parent combined with the name; Transfer replaces it when it
        /// picks a free name.
        /// </summary>
        public UploadTransferTask(IBardLocalPath localPath, IFSInfo localInfo, IBardVisualRemotePath remoteParent, string remoteName,
            AddItemEffect effect, IUploadOverwriteDecisionProvider overwriteProvider, RemoteFileDescription description, ITransferToken token,
            int priority, ITransferGroup group, DateTime created, IRSyncConnector rsyncConnector, IActionsAbstractFactory actionsFactory,
            IStreamDecoratorProviderFactory decoratorFactory, RemoteElementLocator locator, ILoggedUserContext loggedUserContext)
            : base(remoteParent.Combine(remoteName), localPath, priority, loggedUserContext)
        {
            this.localInfo = localInfo;
            this.remoteParent = remoteParent;
            this.remoteName = remoteName;
            this.overwriteProvider = overwriteProvider;
            // A missing description means no encryption; this one value picks both the folder
            // action's encryption and the file's stream decorator.
            this.encryption = description == null ? EncryptionType.None : description.Encryption;
            this.token = token;
            this.rsyncConnector = rsyncConnector;
            this.actionsFactory = actionsFactory;
            this.decoratorFactory = decoratorFactory;
            this.locator = locator;
            Effect = effect;
            TransferGroup = group;
            Created = created;
        }

        public ITransferGroup TransferGroup { get; private set; }

        public AddItemEffect Effect { get; private set; }

        public DateTime Created { get; private set; }

        /// <summary>
        /// The remote element's id once uploaded.
        /// </summary>
        public long? RemoteId { get; private set; }

        private GuiProviderContext GuiContext
        {
            // Without a group, questions go to the interactive GUI.
            get { return TransferGroup == null ? GuiProviderContext.InteractiveGui : TransferGroup.GuiContext; }
        }

        protected override bool Transfer()
        {
            // Checked once, at the start; a token invalidated later does not stop an upload
            // already under way. Returning false makes Run end the task as Cancelled.
            if ((token != null && !token.IsValid) || (overwriteProvider != null && overwriteProvider.UserCancelled))
            {
                return false;
            }
            // The parent is looked up at run time, so if it is missing or is a file this throws,
            // and Run records the error and ends the task as Failed.
            IRemoteFileData parent = locator.Find(remoteParent);
            if (parent == null || !parent.IsFolder)
            {
                throw new DirectoryNotFoundException("The remote folder was not found: " + remoteParent.FullPath);
            }
            // Any status other than Directory is treated as a file.
            bool isFolder = localInfo.Status == LocalElementStatus.Directory;
            string name = remoteName;
            // Names match ordinally and ignore case, so "Report.txt" finds "report.txt".
            IRemoteFileData existing = locator.FindChild(parent.Id, name);
            if (existing != null)
            {
                // A folder uploaded onto an existing folder reuses it without asking the provider;
                // that folder's contents are left untouched here.
                if (isFolder && existing.IsFolder)
                {
                    RemoteId = existing.Id;
                    return true;
                }
                // Mixed kinds always take a free name; two files ask the provider, and when there
                // is no provider the upload keeps the name.
                if (isFolder != existing.IsFolder)
                {
                    // a folder and a file cannot replace each other: the upload keeps both
                    name = CachedDirectory.CreateNewFileName(name, locator.GetChildren(parent.Id).Select(child => child.Name));
                    // RemotePath follows the chosen name, so ToString and the task passed to
                    // Updated handlers show where the element went.
                    RemotePath = remoteParent.Combine(name);
                }
                else if (overwriteProvider != null && !overwriteProvider.ShouldOverwrite(GuiContext, RemotePath.FullPath))
                {
                    // After a refusal, ShouldChangeName decides between uploading a copy under a
                    // free name and skipping the upload; skipping returns false, which means
                    // Cancelled.
                    if (!overwriteProvider.ShouldChangeName)
                    {
                        return false;
                    }
                    // The free name comes from CachedDirectory.CreateNewFileName over the parent's
                    // children, listed again at this point.
                    name = CachedDirectory.CreateNewFileName(name, locator.GetChildren(parent.Id).Select(child => child.Name));
                    RemotePath = remoteParent.Combine(name);
                }
            }
            if (isFolder)
            {
                CreateFolder(parent.Id, name);
            }
            else
            {
                UploadFile(parent.Id, name);
            }
            return true;
        }

        private void CreateFolder(long parentId, string name)
        {
            IAddRemoteAction action = actionsFactory.CreateAddNewFolderAction(parentId, name, encryption);
            // The handler is attached before the session performs the action, so the id assigned
            // to the new folder reaches RemoteId.
            action.IdAssigned += (sender, e) => RemoteId = e.Id;
            // The session is disposed right after its one action, whether the action succeeded or
            // threw.
            using (IRemoteActionSession session = rsyncConnector.CreateSingleActionSession())
            {
                session.PerformAction(action);
            }
        }

        private void UploadFile(long parentId, string name)
        {
            // The provider is chosen by the element's encryption type, and the bytes sent are the
            // output of Encrypt, not the raw file.
            StreamDecoratorProvider decorator = decoratorFactory.GetProvider(encryption);
            // The file is opened read-only with ReadWrite and Delete sharing, so other programs
            // can keep writing to it or delete it during the upload.
            using (FileStream file = new FileStream(LocalPath.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (Stream content = decorator.Encrypt(file))
            {
                // The local last write time is sent with the content, and the stored element
                // returned by the call supplies RemoteId.
                IRemoteFileData stored = rsyncConnector.UploadFileContent(parentId, name, content, encryption, localInfo.LastWriteTime);
                RemoteId = stored.Id;
            }
        }
    }
}
