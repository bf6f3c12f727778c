/*
 * A monthly schedule by weekday: a week number and a day value, both plain integers.
 */
using System.Runtime.Serialization;

namespace obviLor.Models
{
    [DataContract]
    public class MonthlyDay
    {
        [DataMember]
        public int weekNumValue { get; set; }

        [DataMember]
        public int dayValue { get; set; }
    }
}
