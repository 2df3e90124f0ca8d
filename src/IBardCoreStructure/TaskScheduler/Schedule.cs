using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace IBardCoreStructure.TaskScheduler
{
    [Serializable]
    public class Schedule
    {
        private static readonly TimeSpan DefaultDBBackupTime = new TimeSpan(23, 0, 0);

        private IList<Trigger> triggers = new List<Trigger>();

        /// <summary>
        /// The default schedule of database backups: one full backup a day, at 23:00.
        /// </summary>
        public static Schedule GetDefaultDBSchedule()
        {
            DailyTrigger trigger = new DailyTrigger();
            trigger.BeginTime = DefaultDBBackupTime;
            trigger.DaysInterval = 1;
            trigger.DBBackupOptions.Type = DBBackupOptions.DBBackupType.Full;

            Schedule schedule = new Schedule();
            schedule.Type = ScheduleType.DBBackup;
            schedule.Triggers.Add(trigger);
            return schedule;
        }

        public long? Id { get; set; }

        /// <summary>
        /// The schedule's id under the name IScheduleDescriptor gives it (0 while the schedule is not stored).
        /// </summary>
        [XmlIgnore]
        public long ProfileId
        {
            get { return Id ?? 0L; }
            set { Id = value; }
        }

        public string Name { get; set; }
        public ScheduleType Type { get; set; }

        [XmlIgnore]
        public IList<Trigger> Triggers
        {
            get { return triggers; }
            set { triggers = value ?? new List<Trigger>(); }
        }

        /// <summary>XmlSerializer form of Triggers (it cannot serialize an interface-typed member).</summary>
        [XmlArray("Triggers")]
        public Trigger[] TriggersXml
        {
            get { return triggers.ToArray(); }
            set { triggers = value == null ? new List<Trigger>() : new List<Trigger>(value); }
        }
    }
}
