/*
 * Builds concrete upload and download tasks and hands each one the service dependencies it needs
 * to run later on the manager's threads. One RemoteElementLocator over the remote data provider is
 * created here and shared by every task, so all tasks resolve paths through the same listings.
 * Each create method first checks the action or version it was given, then passes its own
 * arguments plus the held dependencies to the task's constructor. Uploads receive the actions
 * factory; downloads receive the synchronization database's handles manager instead.
 */
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.Crypt;
using IBardCoreStructure.FunctionalSubsystems.WorkingCopies;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.RSync;
using System;
using Utils;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    /// <summary>
    /// Creates the upload, download and previous-version download tasks over the service's connector, its listings
    /// and actions, the stream decorators of encrypted elements and the synchronization database's locks.
    /// </summary>
    public class TransferTasksFactory : ITransferTasksFactory
    {
        private readonly IRSyncConnector rsyncConnector;
        private readonly IActionsAbstractFactory actionsFactory;
        private readonly IStreamDecoratorProviderFactory decoratorFactory;
        private readonly ISynchronizationDatabaseHandlesManager handlesManager;
        private readonly RemoteElementLocator locator;
        private readonly ILoggedUserContext loggedUserContext;

        public TransferTasksFactory(IRSyncConnector rsyncConnector, IRemoteDataProvider remoteDataProvider, IActionsAbstractFactory actionsFactory,
            IStreamDecoratorProviderFactory decoratorFactory, ISynchronizationDatabaseHandlesManager handlesManager, ILoggedUserContext loggedUserContext)
        {
            this.rsyncConnector = rsyncConnector;
            this.actionsFactory = actionsFactory;
            this.decoratorFactory = decoratorFactory;
            this.handlesManager = handlesManager;
            this.loggedUserContext = loggedUserContext;
            // The remote data provider is kept only inside this locator; tasks never receive the
            // provider itself.
            locator = new RemoteElementLocator(remoteDataProvider);
        }

        public IUploadTransferTask CreateUploadTask(IBardLocalPath localPath, IFSInfo localInfo, IBardVisualRemotePath remoteParent, string remoteName, TransferAction action, AddItemEffect effect, IUploadOverwriteDecisionProvider overwriteProvider, RemoteFileDescription description, bool forceVSS, ITransferToken token, int priority, ITransferGroup group, DateTime created)
        {
            // Only TransferAction.Upload is accepted, and the action is not passed on, because an
            // UploadTransferTask has a single way of working.
            if (action != TransferAction.Upload)
            {
                throw new ArgumentException("An upload task uploads.", "action");
            }
            return new UploadTransferTask(localPath, localInfo, remoteParent, remoteName, effect, overwriteProvider, description, token, priority, group, created,
                rsyncConnector, actionsFactory, decoratorFactory, locator, loggedUserContext);
        }

        public IDownloadTransferTask CreateDownloadTask(IBardVisualRemotePath remotePath, IBardLocalPath localPath, IDownloadOverwriteDecisionProvider overwriteProvider, TransferAction action, int priority, GuiProviderContext guiCtx)
        {
            // Any action other than Upload is accepted and passed to the task unchanged.
            if (action == TransferAction.Upload)
            {
                throw new ArgumentException("A download task downloads.", "action");
            }
            // The version argument is null here; only CreateDownloadPreviousVersionTask passes
            // one, which is why that method rejects null.
            return new DownloadTransferTask(remotePath, localPath, null, overwriteProvider, action, priority, guiCtx,
                rsyncConnector, decoratorFactory, handlesManager, locator, loggedUserContext);
        }

        public ITransferTask CreateDownloadPreviousVersionTask(IRemoteFileVersionData version, IBardVisualRemotePath remotePath, IBardLocalPath localPath, IDownloadOverwriteDecisionProvider overwriteProvider, int priority, GuiProviderContext guiCtx)
        {
            if (version == null)
            {
                throw new ArgumentNullException("version");
            }
            // The same task type as CreateDownloadTask, but with the version given and the action
            // fixed to Download.
            return new DownloadTransferTask(remotePath, localPath, version, overwriteProvider, TransferAction.Download, priority, guiCtx,
                rsyncConnector, decoratorFactory, handlesManager, locator, loggedUserContext);
        }
    }
}
