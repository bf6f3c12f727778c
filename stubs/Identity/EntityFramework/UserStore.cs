// Stand-in for ASP.NET Identity's Entity Framework UserStore<TUser> and RoleStore<TRole>
// (Microsoft.AspNet.Identity.EntityFramework is not served here).
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity.EntityFramework
{
    /// <summary>
    /// Users in an <see cref="IdentityDbContext{TUser}"/>; role names are resolved in AspNetRoles. The context is
    /// the caller's (one per request) and is not disposed here. Work is done synchronously and handed back as
    /// completed tasks.
    /// </summary>
    public class UserStore<TUser> : IUserStore<TUser> where TUser : IdentityUser
    {
        private DbContext context;

        public UserStore(DbContext context)
        {
            this.context = context ?? throw new ArgumentNullException(nameof(context));
        }

        private DbContext Context
        {
            get { return context ?? throw new ObjectDisposedException(GetType().Name); }
        }

        private DbSet<TUser> Set
        {
            get { return Context.Set<TUser>(); }
        }

        public IQueryable<TUser> Users
        {
            get { return Set; }
        }

        public Task CreateAsync(TUser user)
        {
            Set.Add(user);
            Context.SaveChanges();
            return Task.FromResult(0);
        }

        public Task UpdateAsync(TUser user)
        {
            if (Context.Entry(user).State == EntityState.Detached)
            {
                Set.Attach(user);
                Context.Entry(user).State = EntityState.Modified;
            }
            Context.SaveChanges();
            return Task.FromResult(0);
        }

        public Task<TUser> FindByIdAsync(string userId)
        {
            return Task.FromResult(userId == null ? null : Set.Find(userId));
        }

        public Task<TUser> FindByNameAsync(string userName)
        {
            return Task.FromResult(userName == null ? null : Set.FirstOrDefault(u => u.UserName == userName));
        }

        public Task<TUser> FindByEmailAsync(string email)
        {
            return Task.FromResult(email == null ? null : Set.FirstOrDefault(u => u.Email == email));
        }

        public Task AddToRoleAsync(TUser user, string roleName)
        {
            // A null user fails here with NullReferenceException, whereas Identity's store throws
            // ArgumentNullException.
            user.Roles.Add(new IdentityUserRole { UserId = user.Id, RoleId = RoleId(roleName) });
            return Task.FromResult(0);
        }

        public Task RemoveFromRoleAsync(TUser user, string roleName)
        {
            var roleId = RoleId(roleName);
            var membership = user.Roles.FirstOrDefault(r => r.RoleId == roleId);
            if (membership != null)
                Context.Set<IdentityUserRole>().Remove(membership);
            return Task.FromResult(0);
        }

        public Task<IList<string>> GetRolesAsync(TUser user)
        {
            IList<string> names = Context.Database.SqlQuery<string>(
                "SELECT r.Name FROM AspNetUserRoles ur INNER JOIN AspNetRoles r ON r.Id = ur.RoleId WHERE ur.UserId = @p0",
                user.Id).ToList();
            return Task.FromResult(names);
        }

        public void Dispose()
        {
            context = null;
        }

        private string RoleId(string roleName)
        {
            var id = Context.Database.SqlQuery<string>("SELECT Id FROM AspNetRoles WHERE Name = @p0", roleName).FirstOrDefault();
            if (id == null)
                throw new InvalidOperationException("Role " + roleName + " does not exist.");
            return id;
        }
    }

    /// <summary>
    /// Roles of type <typeparamref name="TRole"/> in the caller's context, which must map that type.
    /// </summary>
    public class RoleStore<TRole> : IRoleStore<TRole, string> where TRole : IdentityRole, new()
    {
        private DbContext context;

        public RoleStore(DbContext context)
        {
            this.context = context ?? throw new ArgumentNullException(nameof(context));
        }

        private DbContext Context
        {
            get { return context ?? throw new ObjectDisposedException(GetType().Name); }
        }

        public IQueryable<TRole> Roles
        {
            get { return Context.Set<TRole>(); }
        }

        public void Dispose()
        {
            context = null;
        }
    }
}
