using System;
using System.Xml;
using System.Xml.Serialization;

namespace IBardCoreStructure.TaskScheduler
{
    [Serializable]
    public class MonthlyTrigger : Trigger
    {
        // DaysOfMonth[0] is the 1st of the month.
        private const int MaxDaysInMonth = 31;

        public MonthlyTrigger()
        {
            DaysOfMonth = new bool[MaxDaysInMonth];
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

        public bool[] DaysOfMonth { get; set; }

        public override void Accept(ITriggerVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
