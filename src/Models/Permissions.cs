/*
 * The read, write, run, schedule and read-generated-report flags of one grant, with the group or
 * user it names.
 */
namespace obviLor.Models
{
    public class Permissions
    {
        public int Id { get; set; }
        public bool Read { get; set; }
        public bool Write { get; set; }
        public bool Run { get; set; }
        public bool Schedule { get; set; }
        public bool ReadGeneratedReport { get; set; }
        public GroupModel Group { get; set; }
        public UserReturnModel User { get; set; }
    }
}
