/*
 * What a report run needs: template id, output format, variable values and email settings, all
 * serialized by data contract.
 */
using System.Runtime.Serialization;

namespace obviLor.Models
{
    [DataContract]
    public class ReportOptions
    {
        [DataMember]
        public int TemplateId { get; set; }

        [DataMember]
        public string OutputFormat { get; set; }

        [DataMember]
        public ReportVariable[] variables { get; set; }

        [DataMember]
        public ReportEmail email { get; set; }
    }
}
