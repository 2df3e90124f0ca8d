using System;

namespace IBardCoreStructure.TaskScheduler
{
    public abstract class Trigger
    {
        public long? Id { get; set; }
        public DateTime FirstRunTime { get; set; }
        public RepeatInterval RepeatInterval { get; set; }
        public DBBackupOptions DBBackupOptions { get; set; }
        public void Accept(ITriggerVisitor visitor) { throw new NotImplementedException(); }
    }
}
