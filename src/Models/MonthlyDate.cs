/*
 * The day-of-month number for a monthly schedule by date.
 */
using System.Runtime.Serialization;

namespace obviLor.Models
{
    [DataContract]
    public class MonthlyDate
    {
        [DataMember]
        public int date { get; set; }
    }
}
