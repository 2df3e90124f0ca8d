using System;

namespace TaskScheduler
{
    public class DailyTrigger : Trigger
    {
        public DailyTrigger(short hour, short minutes, short daysInterval) { }
    }
}
