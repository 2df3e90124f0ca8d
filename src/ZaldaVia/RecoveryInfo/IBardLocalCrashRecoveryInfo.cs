using IBardCommon.Paths;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;
using System;

namespace ZaldaVia.RecoveryInfo
{
    [Serializable]
    public abstract class IBardLocalCrashRecoveryInfo : IBardConfigurableRecoveryInfo
    {
        protected IBardLocalCrashRecoveryInfo(ISynchronizationDatabaseSubtreeHandle targetSubtreeHandle, IBardLocalPath localSourcePath, bool compressPackages, bool forceVSS) { TargetSubtreeHandle = targetSubtreeHandle; LocalSourcePath = localSourcePath; CompressPackages = compressPackages; ForceVSS = forceVSS; }
        protected ISynchronizationDatabaseSubtreeHandle TargetSubtreeHandle { get; set; }
        protected IBardVisualRemotePath TargetRemotePath { get; set; }
        protected IBardLocalPath LocalSourcePath { get; set; }
        protected bool CompressPackages { get; set; }
        protected bool ForceVSS { get; set; }
    }
}
