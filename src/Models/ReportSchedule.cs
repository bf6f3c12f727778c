/*
 * A named schedule with its time of day kept as a string; ModeValue, one of daily, weekly, monthly
 * or advanced and defaulting to daily (0), picks which of the four members below applies.
 */
using System.Runtime.Serialization;

namespace obviLor.Models
{
    [DataContract]
    public class ReportSchedule
    {
        public enum Mode { daily, weekly, monthly, advanced }

        [DataMember]
        public string name { get; set; }

        [DataMember]
        public string time { get; set; }

        [DataMember]
        public Mode ModeValue { get; set; }

        [DataMember]
        public Daily daily { get; set; }

        [DataMember]
        public Weekly weekly { get; set; }

        [DataMember]
        public Monthly monthly { get; set; }

        [DataMember]
        public AdvancedSchedule advanced { get; set; }
    }
}
