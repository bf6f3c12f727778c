// Stand-in for ASP.NET Identity's user store interfaces (IUserStore, IQueryableUserStore, IUserRoleStore; the
// Microsoft.AspNet.Identity.Core package is not served here), folded into one interface.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity.EntityFramework;

namespace Microsoft.AspNet.Identity
{
    /// <summary>
    /// Persistence of users and their role memberships for <see cref="UserManager{TUser}"/>.
    /// Role changes are kept pending until the next <see cref="UpdateAsync"/>.
    /// </summary>
    public interface IUserStore<TUser> : IDisposable where TUser : class
    {
        IQueryable<TUser> Users { get; }

        Task CreateAsync(TUser user);

        Task UpdateAsync(TUser user);

        Task<TUser> FindByIdAsync(string userId);

        Task<TUser> FindByNameAsync(string userName);

        Task<TUser> FindByEmailAsync(string email);

        Task AddToRoleAsync(TUser user, string roleName);

        Task RemoveFromRoleAsync(TUser user, string roleName);

        Task<IList<string>> GetRolesAsync(TUser user);
    }

    /// <summary>
    /// Makes and checks one-time codes (password reset) for a user.
    /// </summary>
    public interface IUserTokenProvider<TUser> where TUser : IdentityUser
    {
        Task<string> GenerateAsync(string purpose, UserManager<TUser> manager, TUser user);

        Task<bool> ValidateAsync(string purpose, string token, UserManager<TUser> manager, TUser user);
    }
}
