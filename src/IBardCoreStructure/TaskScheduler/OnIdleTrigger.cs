using System;

namespace IBardCoreStructure.TaskScheduler
{
    public class OnIdleTrigger : Trigger
    {
        public int IdleTime { get; set; }
    }
}
