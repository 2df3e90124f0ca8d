/*
 * Crash recovery factory that claims exactly the DisableBackupRecoveryInfo type. Its Initialize
 * ignores the record it receives and writes a fixed marker line to standard output.
 */
using System;
using IBardCoreStructure.CrashRecovery;
using ZaldaVia.RecoveryInfo;

namespace ZaldaVia
{
    public class DisableBackupRecoveryFactory : ICrashRecoveryFactory
    {
        #region Public methods

        public bool CanHandleType(Type t)
        {
            return t.Equals(typeof(DisableBackupRecoveryInfo));
        }

        public void Initialize(ICrashRecoveryInfo crashRecoveryInfo)
        {
            Console.Out.WriteLine("[powerOff]");
        }
        #endregion

    }
}
