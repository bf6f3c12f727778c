namespace obviLor.Models
{
    /// <summary>
    /// The possible permissions a user can have within the system (cant create users)
    /// </summary>
    public enum PermissionEnum
    {
        /// <summary>
        /// Values are declared in this order; stored numeric values shift if members are reordered.
        /// </summary>
        READ,
        WRITE, // can write user settings
        RUN, // can run reports
        SCHEDULE, // can schedule reports
        READ_GEN_REPORT // access to see reports that have generated
    }
}
