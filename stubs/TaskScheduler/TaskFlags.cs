using System;

namespace TaskScheduler
{
    [Flags]
    public enum TaskFlags
    {
        RunOnlyIfLoggedOn,
    }
}
