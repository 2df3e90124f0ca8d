using System;
using System.Collections.Generic;

namespace IBardCoreStructure.TaskScheduler
{
    public class Schedule
    {
        public static Schedule GetDefaultDBSchedule() { throw new NotImplementedException(); }
        public long? Id { get; set; }
        public long ProfileId { get; set; }
        public string Name { get; set; }
        public ScheduleType Type { get; set; }
        public IList<Trigger> Triggers { get; set; }
    }
}
