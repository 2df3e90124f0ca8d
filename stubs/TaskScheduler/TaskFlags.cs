// Stands in for the Windows Task Scheduler 1.0 library (tasks kept as files in a folder; it launches nothing).
using System;

namespace TaskScheduler
{
    [Flags]
    public enum TaskFlags
    {
        RunOnlyIfLoggedOn = 0x2000,
    }
}
