// Stand-in for ASP.NET Identity's Entity Framework entities IdentityUser, IdentityUserRole and IdentityRole
// (Microsoft.AspNet.Identity.EntityFramework is not served here). Only the columns of the app's schema.
using System;
using System.Collections.Generic;

namespace Microsoft.AspNet.Identity.EntityFramework
{
    /// <summary>
    /// A row of AspNetUsers.
    /// </summary>
    public class IdentityUser
    {
        public IdentityUser()
        {
            Id = Guid.NewGuid().ToString();
            Roles = new List<IdentityUserRole>();
        }

        public virtual string Id { get; set; }

        public virtual string UserName { get; set; }

        public virtual string Email { get; set; }

        public virtual string PasswordHash { get; set; }

        public virtual string SecurityStamp { get; set; }

        public virtual ICollection<IdentityUserRole> Roles { get; private set; }
    }

    /// <summary>
    /// A row of AspNetUserRoles: one user in one role.
    /// </summary>
    public class IdentityUserRole
    {
        public virtual string UserId { get; set; }

        public virtual string RoleId { get; set; }
    }

    /// <summary>
    /// A row of AspNetRoles.
    /// </summary>
    public class IdentityRole
    {
        public IdentityRole()
        {
            Id = Guid.NewGuid().ToString();
        }

        public virtual string Id { get; set; }

        public virtual string Name { get; set; }
    }
}
