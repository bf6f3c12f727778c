using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using log4net;
using Microsoft.AspNet.Identity;
using obviLor.Models;

namespace obviLor.Controllers.Managers
{
    /// <summary>
    /// Members, users and group membership from the Active Directory domain named by the settings
    /// (ADDomain, ADContainer). Directory users and groups are identified by their SIDs, as in
    /// GroupMgr.populateAdGroup. A local user stands for the directory user with the same user name
    /// (SamAccountName), compared without regard to case.
    /// </summary>
    public sealed class ADMgr : DbMgr
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ADMgr));

        private const string ADMIN_ROLE = "Admin";
        private const string NORMAL_ROLE = "Normal";

        public static ADMgr Instance { get; } = new ADMgr();

        private ADMgr() { }

        private static PrincipalContext openContext()
        {
            return new PrincipalContext(ContextType.Domain, ConfigManager.Instance.ADDomain, ConfigManager.Instance.ADContainer);
        }

        /// <summary>
        /// Gets the groups (by name) and/or users (by user name) whose names contain the query text,
        /// groups first, at most size in all.
        /// </summary>
        public IEnumerable<MemberModel> getMembers(string queryParam, bool getGroups, bool getUsers, int size)
        {
            var list = new List<MemberModel>();
            string pattern = "*" + queryParam + "*";
            using (PrincipalContext context = openContext())
            {
                if (getGroups)
                {
                    search(new GroupPrincipal(context) { Name = pattern }, size, list);
                }
                if (getUsers)
                {
                    search(new UserPrincipal(context) { SamAccountName = pattern }, size, list);
                }
            }
            return list;
        }

        private static void search(Principal filter, int size, List<MemberModel> list)
        {
            using (filter)
            using (PrincipalSearcher searcher = new PrincipalSearcher(filter))
            using (PrincipalSearchResult<Principal> found = searcher.FindAll())
            {
                foreach (Principal p in found)
                {
                    if (list.Count >= size)
                    {
                        break;
                    }
                    bool isGroup = p is GroupPrincipal;
                    list.Add(new MemberModel
                    {
                        Id = p.Sid.ToString(),
                        Name = isGroup ? p.Name : p.SamAccountName,
                        isGroup = isGroup
                    });
                    p.Dispose();
                }
            }
        }

        /// <summary>
        /// Whether the local user with this id is a member of the directory group with this SID,
        /// directly or through nested groups. A local user with no directory counterpart is in no
        /// group. Throws ArgumentException when the directory has no such group.
        /// </summary>
        public bool checkIfUserInGroup(string userId, string groupId)
        {
            UserReturnModel user;
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                user = UserMgr.getUser(userId, conn);
                conn.Close();
            }

            using (PrincipalContext context = openContext())
            using (GroupPrincipal group = GroupPrincipal.FindByIdentity(context, IdentityType.Sid, groupId))
            {
                if (group == null)
                {
                    throw new ArgumentException("The directory has no group with the id " + groupId, nameof(groupId));
                }
                if (user == null)
                {
                    return false;
                }
                using (PrincipalSearchResult<Principal> members = group.GetMembers(true))
                {
                    return members.Any(m => String.Equals(m.SamAccountName, user.Username, StringComparison.OrdinalIgnoreCase));
                }
            }
        }

        /// <summary>
        /// Makes a local user for each directory user id (SID), with user name, e-mail and names
        /// from the directory and the role Admin or Normal. A directory user that already has a
        /// local user keeps it unchanged. Returns the local users of the directory users found;
        /// ids the directory doesn't know are skipped.
        /// </summary>
        public IEnumerable<ApplicationUser> addAllADUsers(string[] userIds, bool isAdmin, ApplicationUserManager mgr)
        {
            var users = new List<ApplicationUser>();
            using (PrincipalContext context = openContext())
            {
                foreach (string id in userIds ?? new string[0])
                {
                    using (UserPrincipal dirUser = UserPrincipal.FindByIdentity(context, IdentityType.Sid, id))
                    {
                        if (dirUser == null)
                        {
                            Log.Warn("addAllADUsers: the directory has no user with the id " + id);
                            continue;
                        }
                        users.Add(getOrAddLocalUser(dirUser, isAdmin ? ADMIN_ROLE : NORMAL_ROLE, mgr));
                    }
                }
            }
            return users;
        }

        /// <summary>
        /// Points each user permission of the update that names a directory user (by SID) at that
        /// user's local user, adding the local user (role Normal) where there is none. Ids that are
        /// already local user ids are left as they are. A group permission keeps its directory SID;
        /// the group gets a local row under that SID where it has none, so that the permission
        /// lists find it (GroupMgr.getGroup then reads its members from the directory).
        /// </summary>
        public void checkADPermissions(WrappedPermission pod, ApplicationUserManager mgr)
        {
            if (pod.Permissions == null)
            {
                return;
            }
            using (PrincipalContext context = openContext())
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                foreach (Permissions p in pod.Permissions.Where(p => p.Group != null && p.Group.Id != null))
                {
                    if (GroupMgr.Instance.getGroup(p.Group.Id, conn) != null)
                    {
                        continue;
                    }
                    using (GroupPrincipal dirGroup = GroupPrincipal.FindByIdentity(context, IdentityType.Sid, p.Group.Id))
                    {
                        if (dirGroup == null)
                        {
                            Log.Warn("checkADPermissions: no local or directory group has the id " + p.Group.Id);
                            continue;
                        }
                        SqlCommand cmd = conn.CreateCommand();
                        GroupMgr.Instance.createGroup(new GroupModel { Id = p.Group.Id, Name = dirGroup.Name, Description = dirGroup.Description ?? "" }, conn, cmd, true);
                        cmd.ExecuteNonQuery();
                    }
                }
                foreach (Permissions p in pod.Permissions.Where(p => p.Group == null && p.User != null && p.User.Id != null))
                {
                    if (mgr.FindById(p.User.Id) != null)
                    {
                        continue;
                    }
                    using (UserPrincipal dirUser = UserPrincipal.FindByIdentity(context, IdentityType.Sid, p.User.Id))
                    {
                        if (dirUser == null)
                        {
                            Log.Warn("checkADPermissions: no local or directory user has the id " + p.User.Id);
                            continue;
                        }
                        ApplicationUser local = getOrAddLocalUser(dirUser, NORMAL_ROLE, mgr);
                        p.User.Id = local.Id;
                        p.User.Username = local.UserName;
                    }
                }
            }
        }

        private static ApplicationUser getOrAddLocalUser(UserPrincipal dirUser, string role, ApplicationUserManager mgr)
        {
            string userName = dirUser.SamAccountName.ToUpper();
            ApplicationUser user = mgr.Users.FirstOrDefault(u => u.UserName.ToUpper() == userName);
            if (user != null)
            {
                return user;
            }

            // No password: a directory user signs in with the directory password.
            user = new ApplicationUser
            {
                UserName = dirUser.SamAccountName,
                Email = dirUser.EmailAddress,
                FirstName = dirUser.GivenName ?? "",
                LastName = dirUser.Surname ?? "",
                Activated = true
            };
            IdentityResult result = mgr.CreateAsync(user).GetAwaiter().GetResult();
            if (result.Succeeded)
            {
                result = mgr.AddToRoleAsync(user.Id, role).GetAwaiter().GetResult();
            }
            if (!result.Succeeded)
            {
                throw new InvalidOperationException("Could not add the local user " + user.UserName + ": " + String.Join(" ", result.Errors));
            }
            return user;
        }
    }
}
