using System;

namespace TaskScheduler
{
    public abstract class Trigger
    {
        public int DurationMinutes { get; set; }
        public int IntervalMinutes { get; set; }
    }
}
