/*
 * Monthly schedule choice: SelectionValue, defaulting to date (0), says whether the date or the
 * day member applies.
 */
using System.Runtime.Serialization;

namespace obviLor.Models
{
    [DataContract]
    public class Monthly
    {
        public enum MonthlySelection { date, day }

        [DataMember]
        public MonthlySelection SelectionValue { get; set; }

        [DataMember]
        public MonthlyDate date { get; set; }

        [DataMember]
        public MonthlyDay day { get; set; }
    }
}
