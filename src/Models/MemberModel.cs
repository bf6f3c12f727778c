/*
 * A group member, user or group as isGroup says, by id and name.
 */
namespace obviLor.Models
{
    public class MemberModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool isGroup { get; set; }
    }
}
