/*
 * Abstract base of all schedule triggers. XmlInclude lists the four concrete kinds so that
 * XmlSerializer can read and write them through the base type.
 */
using System;
using System.Xml.Serialization;

namespace IBardCoreStructure.TaskScheduler
{
    [Serializable]
    [XmlInclude(typeof(DailyTrigger))]
    [XmlInclude(typeof(WeeklyTrigger))]
    [XmlInclude(typeof(MonthlyTrigger))]
    [XmlInclude(typeof(OnIdleTrigger))]
    public abstract class Trigger
    {
        protected Trigger()
        {
            // Both objects are created here, so code such as Schedule.GetDefaultDBSchedule can set
            // DBBackupOptions.Type without a null check.
            RepeatInterval = new RepeatInterval();
            DBBackupOptions = new DBBackupOptions();
        }

        public long? Id { get; set; }
        public DateTime FirstRunTime { get; set; }
        public RepeatInterval RepeatInterval { get; set; }
        public DBBackupOptions DBBackupOptions { get; set; }

        public abstract void Accept(ITriggerVisitor visitor);
    }
}
