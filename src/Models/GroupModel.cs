/*
 * A group with its nested groups and users as arrays, so one GroupModel can carry a membership
 * tree.
 */
namespace obviLor.Models
{
    public class GroupModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public GroupModel[] ChildGroups { get; set; }
        public UserReturnModel[] ChildUsers { get; set; }
    }
}
