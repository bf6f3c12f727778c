// Stand-in for ASP.NET Identity's IdentityExtensions and UserManagerExtensions (Microsoft.AspNet.Identity.Core is
// not served here).
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Security.Principal;
using Microsoft.AspNet.Identity.EntityFramework;

namespace Microsoft.AspNet.Identity
{
    public static class IdentityExtensions
    {
        /// <summary>
        /// The user id that sign-in put in the identity (its NameIdentifier claim), or null for an anonymous one.
        /// </summary>
        public static string GetUserId(this IIdentity identity)
        {
            if (identity == null)
                throw new ArgumentNullException(nameof(identity));
            return (identity as ClaimsIdentity)?.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        }
    }

    /// <summary>
    /// Synchronous forms of UserManager calls. The stand-in's stores complete their tasks at once, so waiting
    /// here cannot block on the request's synchronization context.
    /// </summary>
    public static class UserManagerExtensions
    {
        public static TUser FindById<TUser>(this UserManager<TUser> manager, string userId) where TUser : IdentityUser
        {
            return manager.FindByIdAsync(userId).GetAwaiter().GetResult();
        }

        public static TUser FindByName<TUser>(this UserManager<TUser> manager, string userName) where TUser : IdentityUser
        {
            return manager.FindByNameAsync(userName).GetAwaiter().GetResult();
        }

        public static bool CheckPassword<TUser>(this UserManager<TUser> manager, TUser user, string password) where TUser : IdentityUser
        {
            return manager.CheckPasswordAsync(user, password).GetAwaiter().GetResult();
        }

        public static IList<string> GetRoles<TUser>(this UserManager<TUser> manager, string userId) where TUser : IdentityUser
        {
            return manager.GetRolesAsync(userId).GetAwaiter().GetResult();
        }
    }
}
