using System;

namespace IBardCoreStructure.CrashRecovery
{
    /// <summary>
    /// Event data with no members, raised after each recovery cycle.
    /// </summary>
    public class CrashRecoveryFinishedEventArgs : EventArgs
    {
    }
}
