/*
 * Trigger with no time of day that starts its task after IdleTime idle minutes; Accept dispatches
 * to the visitor's OnIdleTrigger overload.
 */
using System;

namespace IBardCoreStructure.TaskScheduler
{
    [Serializable]
    public class OnIdleTrigger : Trigger
    {
        /// <summary>Idle minutes before the task starts.</summary>
        public int IdleTime { get; set; }

        public override void Accept(ITriggerVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
