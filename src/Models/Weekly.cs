/*
 * Weekly schedule choice: one serialized flag per weekday, Sunday first; any mix may be set, and
 * all seven default to false.
 */
using System.Runtime.Serialization;

namespace obviLor.Models
{
    [DataContract]
    public class Weekly
    {
        [DataMember]
        public bool sun { get; set; }

        [DataMember]
        public bool mon { get; set; }

        [DataMember]
        public bool tue { get; set; }

        [DataMember]
        public bool wed { get; set; }

        [DataMember]
        public bool thu { get; set; }

        [DataMember]
        public bool fri { get; set; }

        [DataMember]
        public bool sat { get; set; }
    }
}
