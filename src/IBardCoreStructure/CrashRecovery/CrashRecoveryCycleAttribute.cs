using System;

namespace IBardCoreStructure.CrashRecovery
{
    /// <summary>
    /// Names the cycles in which an info class recovers; without this attribute the manager uses
    /// its defaults.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CrashRecoveryCycleAttribute : Attribute
    {
        public CrashRecoveryCycleType RecoveryCycleTypes { get; set; }
    }
}
