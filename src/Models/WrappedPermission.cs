/*
 * An object's id with its sharing flags and permissions.
 */
namespace obviLor.Models
{
    public class WrappedPermission
    {
        public string Id { get; set; }
        public bool isPrivate { get; set; }
        public bool isSeparate { get; set; }
        public Permissions[] Permissions { get; set; }

        /// <summary>
        /// Declaring the copy constructor removes the implicit parameterless one, so it is written
        /// out.
        /// </summary>
        public WrappedPermission()
        {
        }

        /// <summary>
        /// Shares other's Permissions array; other must not be null.
        /// </summary>
        public WrappedPermission(WrappedPermission other)
        {
            Id = other.Id;
            isPrivate = other.isPrivate;
            isSeparate = other.isSeparate;
            Permissions = other.Permissions;
        }
    }
}
