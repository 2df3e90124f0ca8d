using IBardCoreStructure.TaskScheduler.Enums;
using System;
using System.Xml;
using System.Xml.Serialization;

namespace IBardCoreStructure.TaskScheduler
{
    [Serializable]
    public class WeeklyTrigger : Trigger
    {
        public WeeklyTrigger()
        {
            WeeksInterval = 1;
        }

        [XmlIgnore]
        public TimeSpan BeginTime { get; set; }

        /// <summary>XmlSerializer form of BeginTime (it writes TimeSpan as an empty element).</summary>
        [XmlElement("BeginTime")]
        public string BeginTimeXml
        {
            get { return XmlConvert.ToString(BeginTime); }
            set { BeginTime = XmlConvert.ToTimeSpan(value); }
        }

        public DaysOfTheWeek WeekDays { get; set; }
        public short WeeksInterval { get; set; }

        public void IncludeDay(DayOfWeek day)
        {
            WeekDays |= (DaysOfTheWeek)(1 << (int)day);
        }

        public override void Accept(ITriggerVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
