using System;

namespace IBardCoreStructure.DataElements
{
    public class BaseScheduleData
    {
        public int Hours { get; set; }
        public int Days { get; set; }
        public long ProfileId { get; set; }
        public string UserFriendlyName { get; set; }
        public bool this[int hour, DayOfWeek day] { get { throw new NotImplementedException(); } }
        public bool this[int hour, int day] { get { throw new NotImplementedException(); } }
        public object Clone() { throw new NotImplementedException(); }
    }
}
