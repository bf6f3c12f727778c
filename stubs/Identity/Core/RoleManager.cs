// Stand-in for ASP.NET Identity's RoleManager<TRole> and IRoleStore (Microsoft.AspNet.Identity.Core is not served
// here).
using System;
using System.Linq;

namespace Microsoft.AspNet.Identity
{
    /// <summary>
    /// Role persistence; the stand-in folds IQueryableRoleStore's Roles into it.
    /// </summary>
    public interface IRoleStore<TRole, in TKey> : IDisposable where TRole : class
    {
        IQueryable<TRole> Roles { get; }
    }

    public class RoleManager<TRole> : IDisposable where TRole : class
    {
        public RoleManager(IRoleStore<TRole, string> store)
        {
            Store = store ?? throw new ArgumentNullException(nameof(store));
        }

        protected IRoleStore<TRole, string> Store { get; private set; }

        public virtual IQueryable<TRole> Roles
        {
            get { return Store.Roles; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                Store.Dispose();
        }
    }
}
