/*
 * A template or folder with owner, timestamps, sharing flags, permissions, data sources, the
 * doclet PODs it uses and its variables; Purify clears data-source secrets in place.
 */
using System;
using System.Collections.Generic;

namespace obviLor.Models
{
    public class Template
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public string OwnerId { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public bool IsDirectory { get; set; }
        public bool HasLocalRefs { get; set; }
        public bool isPrivate { get; set; }
        public bool isSeparate { get; set; }
        public Permissions[] Permissions { get; set; }
        public IList<Datasource> Datasources { get; set; }
        public IList<DocletPod> DocletPods { get; set; }
        public List<ReportVariable> Variables { get; set; }

        /// <summary>
        /// Hides the data sources' passwords.
        /// </summary>
        public void Purify()
        {
            // Only Datasources are touched, since DocletPods hold just names and paths; a null
            // Datasources list leaves the template as it is.
            Datasource.Purify(Datasources);
        }
    }
}
