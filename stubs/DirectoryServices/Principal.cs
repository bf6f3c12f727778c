// Stand-in for System.DirectoryServices.AccountManagement's Principal, UserPrincipal and GroupPrincipal
// (Mono has no such assembly). Principals are read from the PrincipalContext's data file.
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
    public abstract class Principal : IDisposable
    {
        private DirectoryObject entry;

        internal Principal(PrincipalContext context, DirectoryObject entry)
        {
            Context = context ?? throw new ArgumentNullException(nameof(context));
            this.entry = entry;
        }

        internal DirectoryObject Entry
        {
            get { return entry ?? throw new ObjectDisposedException(GetType().Name); }
        }

        internal PrincipalContext Context { get; }

        public SecurityIdentifier Sid
        {
            get { return Entry.Sid == null ? null : new SecurityIdentifier(Entry.Sid); }
        }

        public string SamAccountName { get { return Entry.SamAccountName; } set { Entry.SamAccountName = value; } }
        public string Name { get { return Entry.Name; } set { Entry.Name = value; } }
        public string Description { get { return Entry.Description; } }

        /// <summary>The user or group with that SID within the context's container, or null.</summary>
        internal static Principal FindBySid(PrincipalContext context, string sid)
        {
            return Wrap(context, context.Find(sid));
        }

        internal static Principal Wrap(PrincipalContext context, DirectoryObject o)
        {
            if (o == null)
            {
                return null;
            }
            return o.IsGroup ? (Principal)new GroupPrincipal(context, o) : new UserPrincipal(context, o);
        }

        public void Dispose()
        {
            entry = null;
        }
    }

    public class UserPrincipal : Principal
    {
        /// <summary>An unsaved user, used as a query filter for PrincipalSearcher.</summary>
        public UserPrincipal(PrincipalContext context) : base(context, new DirectoryObject { IsGroup = false }) { }

        internal UserPrincipal(PrincipalContext context, DirectoryObject entry) : base(context, entry) { }

        public string EmailAddress { get { return Entry.EmailAddress; } }
        public string GivenName { get { return Entry.GivenName; } }
        public string Surname { get { return Entry.Surname; } }

        /// <summary>Users are found by SID, the one identity type the back end uses.</summary>
        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return FindBySid(context, identityValue) as UserPrincipal;
        }
    }

    public class GroupPrincipal : Principal
    {
        /// <summary>An unsaved group, used as a query filter for PrincipalSearcher.</summary>
        public GroupPrincipal(PrincipalContext context) : base(context, new DirectoryObject { IsGroup = true }) { }

        internal GroupPrincipal(PrincipalContext context, DirectoryObject entry) : base(context, entry) { }

        /// <summary>Groups are found by SID, the one identity type the back end uses.</summary>
        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return FindBySid(context, identityValue) as GroupPrincipal;
        }

        /// <summary>
        /// The direct members (users and groups); with recursive, the users of this group and of
        /// every group nested in it, each once, and no groups.
        /// </summary>
        public PrincipalSearchResult<Principal> GetMembers(bool recursive)
        {
            var found = new List<Principal>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Entry.Sid };
            Collect(Entry, recursive, found, seen);
            return new PrincipalSearchResult<Principal>(found);
        }

        private void Collect(DirectoryObject group, bool recursive, List<Principal> found, HashSet<string> seen)
        {
            foreach (string sid in group.MemberSids)
            {
                DirectoryObject member = Context.BySid(sid);
                if (member == null || !seen.Add(member.Sid))
                {
                    continue;
                }
                if (recursive && member.IsGroup)
                {
                    Collect(member, true, found, seen);
                }
                else
                {
                    found.Add(Wrap(Context, member));
                }
            }
        }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private List<T> items;

        internal PrincipalSearchResult(List<T> items)
        {
            this.items = items;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return (items ?? throw new ObjectDisposedException(GetType().Name)).GetEnumerator();
        }

        Collections.IEnumerator Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
            items = null;
        }
    }

    /// <summary>
    /// Query by example: finds the principals of the filter's kind (user or group), within the
    /// filter's context and container, whose sAMAccountName and name, where set on the filter,
    /// match; '*' in a value stands for any text, and case is ignored.
    /// </summary>
    public class PrincipalSearcher : IDisposable
    {
        private Principal queryFilter;

        public PrincipalSearcher(Principal queryFilter)
        {
            this.queryFilter = queryFilter;
        }

        public PrincipalSearchResult<Principal> FindAll()
        {
            if (queryFilter == null)
            {
                throw new InvalidOperationException("No query filter is set.");
            }
            DirectoryObject f = queryFilter.Entry;
            var fields = new Func<DirectoryObject, string>[] { o => o.SamAccountName, o => o.Name };
            var found = queryFilter.Context.InScope
                .Where(o => o.IsGroup == f.IsGroup && fields.All(field => field(f) == null || Like(field(o), field(f))))
                .Select(o => Principal.Wrap(queryFilter.Context, o)).ToList();
            return new PrincipalSearchResult<Principal>(found);
        }

        private static bool Like(string value, string pattern)
        {
            return value != null && Text.RegularExpressions.Regex.IsMatch(value,
                "^" + Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*") + "$",
                Text.RegularExpressions.RegexOptions.IgnoreCase | Text.RegularExpressions.RegexOptions.Singleline);
        }

        public void Dispose()
        {
            queryFilter = null;
        }
    }
}
