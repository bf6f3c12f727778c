/*
 * Builds the Identity role manager for each OWIN request. It wraps an Entity Framework role store
 * over that request's ApplicationDbContext, the same context ApplicationUserManager.Create takes.
 * As a result, role and user changes made in one request share one context.
 */
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using obviLor.Models;

namespace obviLor.Controllers.Managers
{
    /// <summary>
    /// The roles and their capabilities, one manager per request (see Startup).
    /// </summary>
    public class ApplicationRoleManager : RoleManager<ApplicationRole>
    {
        public ApplicationRoleManager(IRoleStore<ApplicationRole, string> store) : base(store)
        {
        }

        public static ApplicationRoleManager Create(IdentityFactoryOptions<ApplicationRoleManager> options, IOwinContext context)
        {
            // The store reads AspNetRoles and RoleCapabilities as mapped in
            // ApplicationDbContext.OnModelCreating.
            return new ApplicationRoleManager(new RoleStore<ApplicationRole>(context.Get<ApplicationDbContext>()));
        }
    }
}
