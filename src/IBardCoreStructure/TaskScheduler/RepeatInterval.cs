using System;
using System.Xml;
using System.Xml.Serialization;

namespace IBardCoreStructure.TaskScheduler
{
    /// <summary>
    /// Repetition of a trigger: once started, it fires again every RepeatSpan until DurationSpan has passed.
    /// </summary>
    [Serializable]
    public class RepeatInterval : ICloneable
    {
        public bool Enabled { get; set; }

        [XmlIgnore]
        public TimeSpan DurationSpan { get; set; }

        [XmlIgnore]
        public TimeSpan RepeatSpan { get; set; }

        /// <summary>XmlSerializer form of DurationSpan (it writes TimeSpan as an empty element).</summary>
        [XmlElement("DurationSpan")]
        public string DurationSpanXml
        {
            get { return XmlConvert.ToString(DurationSpan); }
            set { DurationSpan = XmlConvert.ToTimeSpan(value); }
        }

        /// <summary>XmlSerializer form of RepeatSpan (it writes TimeSpan as an empty element).</summary>
        [XmlElement("RepeatSpan")]
        public string RepeatSpanXml
        {
            get { return XmlConvert.ToString(RepeatSpan); }
            set { RepeatSpan = XmlConvert.ToTimeSpan(value); }
        }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
