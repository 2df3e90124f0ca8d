/*
 * Kinds of schedule, with Undefined as the default. Database shares DBBackup's value, so the two
 * names compare equal.
 */
using System;
using System.Xml.Serialization;

namespace IBardCoreStructure.TaskScheduler
{
    public enum ScheduleType
    {
        Undefined,
        AppBackup,
        DBBackup,
        [XmlIgnore]
        Database = DBBackup,
        ApplyProfileTask,
        BackupTask,
    }
}
