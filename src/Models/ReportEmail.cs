/*
 * Whether to email a generated report, and the recipient, subject and body to use; all four are
 * serialized.
 */
using System.Runtime.Serialization;

namespace obviLor.Models
{
    [DataContract]
    public class ReportEmail
    {
        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public string to { get; set; }

        [DataMember]
        public string subject { get; set; }

        [DataMember]
        public string body { get; set; }
    }
}
