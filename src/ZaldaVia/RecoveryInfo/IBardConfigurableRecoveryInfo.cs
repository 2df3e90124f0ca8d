using IBardCommon.Paths;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using IBardCrashRecovery;
using System;
using Utils;
using ZaldaVia.SynchronizationDatabaseWrapper;

namespace ZaldaVia.RecoveryInfo
{
    /// <summary>
    /// A recovery info which gets the agent's recovery configuration before it recovers; the configuration is not persisted.
    /// </summary>
    [Serializable]
    public abstract class IBardConfigurableRecoveryInfo : ICrashRecoveryInfo
    {
        [NonSerialized]
        protected ILoggedUserContext _loggedUserContext;
        [NonSerialized]
        private IBardRecoveryConfiguration _configuration;

        protected IBardRecoveryConfiguration Configuration
        {
            get { return _configuration; }
        }

        public virtual void Initialize(IBardRecoveryConfiguration configuration, ILoggedUserContext loggedUserContext)
        {
            _configuration = configuration;
            _loggedUserContext = loggedUserContext;
        }

        public abstract BehaviourAfterRecovery Recover(ICrashRecoveryInfoHandle crashRecoveryHandle);

        /// <summary>
        /// Takes again the subtree lock that the interrupted operation held (the lock itself is not persisted).
        /// </summary>
        protected ISynchronizationDatabaseSubtreeHandle AcquireSubtreeHandle(IBardVisualRemotePath remotePath)
        {
            return new SynchronizationDatabaseHandlesManager(Configuration.SynchronizationDatabase).AcquireSubtreeOperationLock(remotePath);
        }

        protected static IBardVisualRemotePath RemotePathOf(ISynchronizationDatabaseSubtreeHandle subtreeHandle)
        {
            return subtreeHandle == null ? null : subtreeHandle.RemotePath;
        }
    }
}
