using System;

namespace TaskScheduler
{
    public class OnIdleTrigger : Trigger
    {
        public OnIdleTrigger() { }
    }
}
