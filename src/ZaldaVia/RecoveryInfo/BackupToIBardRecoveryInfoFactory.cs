/*
 * Registers BackupToIBardRecoveryInfo with the base crash-recovery factory by reporting it as the
 * supported type.
 */
using System;
using IBardCoreStructure.CrashRecovery;

namespace ZaldaVia.RecoveryInfo
{
    public class BackupToIBardRecoveryInfoFactory : IBardCrashRecovery.IBardCrashRecoveryFactory
    {
        protected override Type SupportedType
        {
            get { return typeof(BackupToIBardRecoveryInfo); }
        }
    }
}
