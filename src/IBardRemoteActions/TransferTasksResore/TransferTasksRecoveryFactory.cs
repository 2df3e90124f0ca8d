/*
 * Crash recovery factory for DownloadTransferTaskRecoveryInfo records. It keeps the configuration
 * and transfer services given to its constructor and injects them into each record of that exact
 * type. It then raises DownloadTaskRecoveryInfoInitialized so a listener can reach the ready
 * record, for instance to subscribe to its TaskCreated event.
 */
using System;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCrashRecovery;

namespace IBardRemoteActions.TransferTasksResore
{
    /// <summary>
    /// Initializes the download recovery infos with what they need to queue their download again, and tells who listens.
    /// </summary>
    public class TransferTasksRecoveryFactory : ICrashRecoveryFactory
    {
        /// <summary>
        /// These are shared: the same instances are passed to every record this factory
        /// initializes.
        /// </summary>
        private readonly IBardRecoveryConfiguration _configuration;
        private readonly ITransferTasksFactory _tasksFactory;
        private readonly ITransferTasksManager _tasksManager;
        private readonly IDownloadOverwriteDecisionProvider _overwriteProvider;

        /// <summary>
        /// Raised once for each initialized record, after the record has been given its services.
        /// </summary>
        public event EventHandler<DownloadTaskRecoveryInfoInitializedEventArgs> DownloadTaskRecoveryInfoInitialized;

        public TransferTasksRecoveryFactory(IBardRecoveryConfiguration configuration, ITransferTasksFactory tasksFactory, ITransferTasksManager tasksManager, IDownloadOverwriteDecisionProvider overwriteProvider)
        {
            _configuration = configuration;
            _tasksFactory = tasksFactory;
            _tasksManager = tasksManager;
            _overwriteProvider = overwriteProvider;
        }

        #region Implementation of ICrashRecoveryFactory

        public bool CanHandleType(Type t)
        {
            // Exact type match, so a subclass of DownloadTransferTaskRecoveryInfo is not claimed
            // by this factory.
            return t.Equals(typeof(DownloadTransferTaskRecoveryInfo));
        }

        public void Initialize(ICrashRecoveryInfo crashRecoveryInfo)
        {
            DownloadTransferTaskRecoveryInfo info = crashRecoveryInfo as DownloadTransferTaskRecoveryInfo;
            // An info of any other type is ignored without error.
            if (info == null)
            {
                return;
            }
            info.Initialize(_configuration, _tasksFactory, _tasksManager, _overwriteProvider);
            // Raised only after Initialize has finished, so listeners never see a record without
            // its services.
            EventHandler<DownloadTaskRecoveryInfoInitializedEventArgs> initialized = DownloadTaskRecoveryInfoInitialized;
            if (initialized != null)
            {
                initialized(this, new DownloadTaskRecoveryInfoInitializedEventArgs { RecoveryInfo = info });
            }
        }

        #endregion
    }
}
