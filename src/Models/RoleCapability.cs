namespace obviLor.Models
{
    /// <summary>
    /// One capability (an action name such as "CreateUsers") granted by a role: a row of RoleCapabilities.
    /// </summary>
    public class RoleCapability
    {
        public int Id { get; set; }

        public string RoleId { get; set; }

        public string Capability { get; set; }
    }
}
