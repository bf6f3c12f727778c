// Stand-in for ASP.NET Identity's IdentityDbContext<TUser> (Microsoft.AspNet.Identity.EntityFramework is not
// served here).
using System.Data.Entity;

namespace Microsoft.AspNet.Identity.EntityFramework
{
    /// <summary>
    /// Entity Framework context holding the users (AspNetUsers) and their role memberships (AspNetUserRoles).
    /// The role entity type is the app's own: the context that derives from this one maps it to AspNetRoles.
    /// </summary>
    public class IdentityDbContext<TUser> : DbContext where TUser : IdentityUser
    {
        public IdentityDbContext(string nameOrConnectionString) : base(nameOrConnectionString)
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            var users = modelBuilder.Entity<TUser>().ToTable("AspNetUsers");
            users.HasKey(u => u.Id);
            users.Property(u => u.Id).HasMaxLength(128);
            users.Property(u => u.UserName).IsRequired().HasMaxLength(256);
            users.Property(u => u.Email).HasMaxLength(256);
            users.HasMany(u => u.Roles).WithRequired().HasForeignKey(r => r.UserId);

            var userRoles = modelBuilder.Entity<IdentityUserRole>().ToTable("AspNetUserRoles");
            userRoles.HasKey(r => new { r.UserId, r.RoleId });
        }
    }
}
