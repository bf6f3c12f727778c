/*
 * Daily schedule choice, every day or weekdays only, defaulting to everyday (0).
 */
using System.Runtime.Serialization;

namespace obviLor.Models
{
    [DataContract]
    public class Daily
    {
        public enum Days { everyday, weekdays }

        [DataMember]
        public Days SelectionValue { get; set; }
    }
}
