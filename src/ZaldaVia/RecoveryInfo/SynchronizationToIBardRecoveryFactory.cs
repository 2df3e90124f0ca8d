/*
 * Points the inherited factory logic at SynchronizationToIBardRecoveryInfo through the overridden
 * SupportedType.
 */
using System;
using IBardCrashRecovery;
using ZaldaVia.RecoveryInfo;

namespace ZaldaVia.RecoveryInfo
{
    public class SynchronizationToIBardRecoveryFactory : IBardCrashRecoveryFactory
    {
        protected override Type SupportedType
        {
            get { return typeof(SynchronizationToIBardRecoveryInfo); }
        }
    }
}
