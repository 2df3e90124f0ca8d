using System;
using System.Xml;
using System.Xml.Serialization;

namespace IBardCoreStructure.TaskScheduler
{
    /// <summary>A trigger that starts at a time of day (daily, weekly, monthly).</summary>
    [Serializable]
    public abstract class TimeOfDayTrigger : Trigger
    {
        [XmlIgnore]
        public TimeSpan BeginTime { get; set; }

        /// <summary>XmlSerializer form of BeginTime (it writes TimeSpan as an empty element).</summary>
        [XmlElement("BeginTime")]
        public string BeginTimeXml
        {
            get { return XmlConvert.ToString(BeginTime); }
            set { BeginTime = XmlConvert.ToTimeSpan(value); }
        }
    }
}
