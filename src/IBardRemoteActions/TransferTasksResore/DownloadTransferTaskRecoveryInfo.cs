/*
 * Serializes only the two paths. TransferTasksRecoveryFactory supplies the services through
 * Initialize after deserialization. Recover checks that the remote element still resolves, builds
 * a new download task, raises TaskCreated and then queues the task.
 */
using System;
using IBardCommon.Paths;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.RemoteCommunication.Exceptions;
using IBardCrashRecovery;
using ZaldaVia.RecoveryInfo;

namespace IBardRemoteActions.TransferTasksResore
{
    /// <summary>
    /// Guards a download of a remote element to a local path: the recovery queues the download again
    /// (if the remote element is still there) and tells who listens which task it created.
    /// </summary>
    [Serializable]
    [CrashRecoveryCycle(RecoveryCycleTypes = CrashRecoveryCycleType.CrashRecoveryOnApplicationStart | CrashRecoveryCycleType.AfterCrash | CrashRecoveryCycleType.PeriodicRecovery)]
    public class DownloadTransferTaskRecoveryInfo : IBardConfigurableRecoveryInfo
    {
        /// <summary>
        /// The download's source and target: the only fields kept in the serialized record.
        /// </summary>
        private readonly IBardVisualRemotePath _remotePath;
        private readonly IBardLocalPath _localPath;
        /// <summary>
        /// The services below are not serialized and stay null until Initialize runs.
        /// </summary>
        [NonSerialized]
        private ITransferTasksFactory _tasksFactory;
        [NonSerialized]
        private ITransferTasksManager _tasksManager;
        [NonSerialized]
        private IDownloadOverwriteDecisionProvider _overwriteProvider;

        /// <summary>
        /// The attribute targets the event's backing field, so handlers are left out of the
        /// serialized record and the event has none after it is read back.
        /// </summary>
        [field: NonSerialized]
        public event EventHandler<TaskCreatedEventArgs> TaskCreated;

        public DownloadTransferTaskRecoveryInfo(IBardVisualRemotePath remotePath, IBardLocalPath localPath)
        {
            _remotePath = remotePath;
            _localPath = localPath;
        }

        public void Initialize(IBardRecoveryConfiguration configuration, ITransferTasksFactory tasksFactory, ITransferTasksManager tasksManager, IDownloadOverwriteDecisionProvider overwriteProvider)
        {
            Initialize(configuration, _loggedUserContext);
            _tasksFactory = tasksFactory;
            _tasksManager = tasksManager;
            _overwriteProvider = overwriteProvider;
        }

        public override BehaviourAfterRecovery Recover(ICrashRecoveryInfoHandle crashRecoveryHandle)
        {
            // Before Initialize has run there is no factory or manager to create a task with, so
            // CONTINUE is returned.
            if (_tasksFactory == null || _tasksManager == null)
            {
                return BehaviourAfterRecovery.CONTINUE;
            }
            try
            {
                // The handle only tests whether the remote path resolves and is disposed at once;
                // a null handle ends recovery with RemoveRecoveryInfo and no download.
                using (IFileSystemHandle handle = Configuration.UserQueriesFacade.GetFileSystemHandle(_remotePath))
                {
                    if (handle == null)
                    {
                        return BehaviourAfterRecovery.RemoveRecoveryInfo;
                    }
                }
                // The task is rebuilt from the stored paths and overwrite provider under the
                // interactive GUI context, so any overwrite question can be shown to the user.
                IDownloadTransferTask task = _tasksFactory.CreateDownloadTask(_remotePath, _localPath, _overwriteProvider, TransferAction.Download, 0, GuiProviderContext.InteractiveGui);
                // Copying the delegate first means that a handler removed between the null check
                // and the call cannot cause a null invocation.
                EventHandler<TaskCreatedEventArgs> taskCreated = TaskCreated;
                if (taskCreated != null)
                {
                    taskCreated(this, new TaskCreatedEventArgs { Task = task });
                }
                // Listeners receive the task before AddToQueue is called.
                _tasksManager.AddToQueue(task);
            }
            catch (ConnectionLostException)
            {
                // A lost connection returns CLOSE_SESSION; other exceptions are not caught here.
                return BehaviourAfterRecovery.CLOSE_SESSION;
            }
            return BehaviourAfterRecovery.RemoveRecoveryInfo;
        }

        public override string ToString()
        {
            return string.Format("Download {0} to {1}", _remotePath, _localPath);
        }
    }
}
