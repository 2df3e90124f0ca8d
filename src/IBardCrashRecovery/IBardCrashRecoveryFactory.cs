using System;

namespace IBardCrashRecovery
{
    public abstract class IBardCrashRecoveryFactory
    {
        protected abstract Type SupportedType { get; }
    }
}
