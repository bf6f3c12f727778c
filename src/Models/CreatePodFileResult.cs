/*
 * A PodFile returned from creation, plus a Replace flag that stays false unless set after
 * construction.
 */
namespace obviLor.Models
{
    public class CreatePodFileResult : PodFile
    {
        public bool Replace { get; set; }

        /// <summary>
        /// Copies every PodFile property by assignment, so the lists, set and Permissions array are
        /// shared with p; purifying one purifies both, and p must not be null.
        /// </summary>
        public CreatePodFileResult(PodFile p)
        {
            Id = p.Id;
            Name = p.Name;
            Path = p.Path;
            OwnerId = p.OwnerId;
            ModifiedBy = p.ModifiedBy;
            Created = p.Created;
            Modified = p.Modified;
            IsDirectory = p.IsDirectory;
            HasLocalRefs = p.HasLocalRefs;
            isPrivate = p.isPrivate;
            isSeparate = p.isSeparate;
            Permissions = p.Permissions;
            Datasources = p.Datasources;
            Variables = p.Variables;
            BodyItems = p.BodyItems;
            AssociatedTemplates = p.AssociatedTemplates;
        }
    }
}
