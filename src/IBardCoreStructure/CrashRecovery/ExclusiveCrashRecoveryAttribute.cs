/*
 * Marks an info class to recover before every non-exclusive info in its cycle.
 */
using System;

namespace IBardCoreStructure.CrashRecovery
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExclusiveCrashRecoveryAttribute : Attribute
    {
    }
}
