/*
 * Holds one serialized string, cron, for a schedule.
 */
using System.Runtime.Serialization;

namespace obviLor.Models
{
    [DataContract]
    public class AdvancedSchedule
    {
        [DataMember]
        public string cron { get; set; }
    }
}
