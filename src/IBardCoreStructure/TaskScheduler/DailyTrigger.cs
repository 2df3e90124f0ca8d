using System;
using System.Xml;
using System.Xml.Serialization;

namespace IBardCoreStructure.TaskScheduler
{
    [Serializable]
    public class DailyTrigger : Trigger
    {
        public DailyTrigger()
        {
            DaysInterval = 1;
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

        public short DaysInterval { get; set; }

        public override void Accept(ITriggerVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
