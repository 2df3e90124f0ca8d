// Stands in for the Windows Task Scheduler 1.0 library (tasks kept as files in a folder; it launches nothing).
using System;
using System.Collections.Generic;

namespace TaskScheduler
{
    /// <summary>The triggers of one task.</summary>
    public class TriggerList
    {
        private readonly List<Trigger> _triggers = new List<Trigger>();

        public int Count
        {
            get { return _triggers.Count; }
        }

        public void Clear()
        {
            _triggers.Clear();
        }

        public int Add(Trigger trigger)
        {
            if (trigger == null)
            {
                throw new ArgumentNullException("trigger");
            }
            _triggers.Add(trigger);
            return _triggers.Count - 1;
        }

        internal IEnumerable<Trigger> Items
        {
            get { return _triggers; }
        }
    }
}
