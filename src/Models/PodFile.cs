/*
 * A POD file or folder with owner, timestamps, sharing flags, permissions and the data sources,
 * variables and doclets it declares; Purify clears data-source secrets in place on the POD and on
 * each doclet.
 */
using System;
using System.Collections.Generic;

namespace obviLor.Models
{
    public class PodFile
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
        public IList<ReportVariable> Variables { get; set; }
        public IList<Doclet> BodyItems { get; set; }
        /// <summary>
        /// Purify does not reach these templates; Template.Purify has to be called on each of them
        /// separately.
        /// </summary>
        public ISet<Template> AssociatedTemplates { get; set; }

        /// <summary>
        /// Hides the data sources' passwords, the POD's own and its doclets'.
        /// </summary>
        public void Purify()
        {
            Datasource.Purify(Datasources);
            // A null BodyItems list skips the doclets, while a null Datasources list is handled
            // inside Datasource.Purify.
            if (BodyItems != null)
            {
                foreach (Doclet d in BodyItems)
                {
                    // Example: a POD with 3 doclets makes 4 calls to Datasource.Purify, one for
                    // its own list and one per doclet; doclet entries must not be null.
                    Datasource.Purify(d.Datasources);
                }
            }
        }
    }
}
