using System.Data.Entity;
using Microsoft.AspNet.Identity.EntityFramework;

namespace obviLor.Models
{
    /// <summary>
    /// Identity's tables (AspNetUsers, AspNetUserRoles, AspNetRoles, RoleCapabilities) in the "ElreNex"
    /// database. The schema script makes the tables, so Entity Framework neither creates nor checks them.
    /// </summary>
    public class ApplicationDbContext : IdentityDbContext<ApplicationUser>
    {
        static ApplicationDbContext()
        {
            Database.SetInitializer<ApplicationDbContext>(null);
        }

        public ApplicationDbContext() : base("name=ElreNex")
        {
        }

        public static ApplicationDbContext Create()
        {
            return new ApplicationDbContext();
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            var roles = modelBuilder.Entity<ApplicationRole>().ToTable("AspNetRoles");
            roles.HasKey(r => r.Id);
            roles.Property(r => r.Id).HasMaxLength(128);
            roles.Property(r => r.Name).IsRequired().HasMaxLength(256);
            roles.HasMany(r => r.Capabilities).WithRequired().HasForeignKey(c => c.RoleId);

            var capabilities = modelBuilder.Entity<RoleCapability>().ToTable("RoleCapabilities");
            capabilities.Property(c => c.Capability).IsRequired().HasMaxLength(256);
        }
    }
}
