/*
 * Holds the common state of recovery infos that bind a local source to a remote target. The target
 * remote path, the local source path and the two flags are serialized. The subtree lock handle is
 * NonSerialized, so after a restart it is null. TargetSubtreeHandle then takes the lock again
 * through AcquireSubtreeHandle, which reads Configuration, so Initialize must run before the first
 * read.
 */
using IBardCommon.Paths;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using System;

namespace ZaldaVia.RecoveryInfo
{
    /// <summary>
    /// A recovery info of an operation which binds a local source to a remote target subtree.
    /// </summary>
    [Serializable]
    public abstract class IBardLocalCrashRecoveryInfo : IBardConfigurableRecoveryInfo
    {
        [NonSerialized]
        private ISynchronizationDatabaseSubtreeHandle _targetSubtreeHandle;
        private readonly IBardVisualRemotePath _targetRemotePath;
        private readonly IBardLocalPath _localSourcePath;
        private readonly bool _compressPackages;
        private readonly bool _forceVSS;

        protected IBardLocalCrashRecoveryInfo(ISynchronizationDatabaseSubtreeHandle targetSubtreeHandle, IBardLocalPath localSourcePath, bool compressPackages, bool forceVSS)
        {
            _targetSubtreeHandle = targetSubtreeHandle;
            // The path is copied out of the handle so that it survives serialization; a null
            // handle gives a null path.
            _targetRemotePath = RemotePathOf(targetSubtreeHandle);
            _localSourcePath = localSourcePath;
            _compressPackages = compressPackages;
            _forceVSS = forceVSS;
        }

        /// <summary>
        /// The lock of the target subtree; after a restart it is taken again over the configuration's database.
        /// </summary>
        protected ISynchronizationDatabaseSubtreeHandle TargetSubtreeHandle
        {
            get
            {
                // A handle acquired here is cached in the field and reused on later reads; this
                // class never disposes it.
                if (_targetSubtreeHandle == null)
                {
                    _targetSubtreeHandle = AcquireSubtreeHandle(_targetRemotePath);
                }
                return _targetSubtreeHandle;
            }
        }

        protected IBardVisualRemotePath TargetRemotePath
        {
            get { return _targetRemotePath; }
        }

        protected IBardLocalPath LocalSourcePath
        {
            get { return _localSourcePath; }
        }

        protected bool CompressPackages
        {
            get { return _compressPackages; }
        }

        protected bool ForceVSS
        {
            get { return _forceVSS; }
        }
    }
}
