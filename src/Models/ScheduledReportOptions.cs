/*
 * Report options plus a schedule; both levels are data contracts, so they serialize together.
 */
using System.Runtime.Serialization;

namespace obviLor.Models
{
    [DataContract]
    public class ScheduledReportOptions : ReportOptions
    {
        [DataMember]
        public ReportSchedule Schedule { get; set; }
    }
}
