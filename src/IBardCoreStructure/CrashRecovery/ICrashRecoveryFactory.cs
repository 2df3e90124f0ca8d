/*
 * Accepts info types and prepares matching infos before they recover.
 */
using System;

namespace IBardCoreStructure.CrashRecovery
{
    public interface ICrashRecoveryFactory
    {
        bool CanHandleType(Type t);
        void Initialize(ICrashRecoveryInfo crashRecoveryInfo);
    }
}
