/*
 * One doclet of a POD file, tied to it by ParentPodFileId, with the variables and data sources it
 * uses.
 */
using System.Collections.Generic;

namespace obviLor.Models
{
    public class Doclet
    {
        public int Id { get; set; }
        public int ParentPodFileId { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Guid { get; set; }
        public IList<ReportVariable> Variables { get; set; }
        public IList<Datasource> Datasources { get; set; }
    }
}
