namespace obviLor.Controllers.Managers
{
    /// <summary>
    /// Defines what type of user the current user is
    /// </summary>
    public enum UserType
    {
        /// <summary>
        /// Only Admin or Normal exist; code expecting another type cannot occur.
        /// </summary>
        Admin,
        Normal
    }
}
