/*
 * A Template returned from creation, plus a Replace flag that stays false unless set after
 * construction.
 */
namespace obviLor.Models
{
    public class CreateTemplateResult : Template
    {
        public bool Replace { get; set; }

        /// <summary>
        /// Copies every Template property by assignment, so the lists and Permissions array are
        /// shared with t, and t must not be null.
        /// </summary>
        public CreateTemplateResult(Template t)
        {
            Id = t.Id;
            Name = t.Name;
            Path = t.Path;
            OwnerId = t.OwnerId;
            ModifiedBy = t.ModifiedBy;
            Created = t.Created;
            Modified = t.Modified;
            IsDirectory = t.IsDirectory;
            HasLocalRefs = t.HasLocalRefs;
            isPrivate = t.isPrivate;
            isSeparate = t.isSeparate;
            Permissions = t.Permissions;
            Datasources = t.Datasources;
            DocletPods = t.DocletPods;
            Variables = t.Variables;
        }
    }
}
