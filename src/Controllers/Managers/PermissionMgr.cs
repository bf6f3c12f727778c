using obviLor.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;

namespace obviLor.Controllers.Managers
{
    /// <summary>
    /// Decides whether a user holds a given right on a template, a pod, or the folder holding
    /// either. Public items and the top folder allow everyone; private ones need a matching grant.
    /// </summary>
    public sealed class PermissionMgr : DbMgr
    {

        private PermissionMgr() {}


        /// <summary>
        /// Depth-first search through the loaded ChildUsers and ChildGroups. A bare group carrying
        /// only an Id never matches. The group graph is expected to have no cycles, since a group
        /// reachable from itself would recurse without end.
        /// </summary>
        protected bool isUserInGroup(GroupModel group, string userId)
        {
            if (group.ChildUsers != null && group.ChildUsers.Select(val => val.Id).Contains(userId))
            {
                return true;
            }
            if (group.ChildGroups != null)
            {
                foreach (GroupModel childGroup in group.ChildGroups)
                {
                    if (isUserInGroup(childGroup, userId))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private delegate bool FilterFunction(Permissions p);

        /// <summary>
        /// Maps the requested right to the flag a grant must have. Any other value gives null, and
        /// hasPermission then throws when it calls the filter.
        /// </summary>
        private FilterFunction getFilterFunc(PermissionEnum permission)
        {
            switch (permission)
            {
                case PermissionEnum.READ:
                    return p => p.Read;
                case PermissionEnum.RUN:
                    return p => p.Run;
                case PermissionEnum.WRITE:
                    return p => p.Write;
                case PermissionEnum.SCHEDULE:
                    return p => p.Schedule;
                case PermissionEnum.READ_GEN_REPORT:
                    return p => p.ReadGeneratedReport;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Grants without the requested flag are skipped. An empty array, or one with no matching
        /// grant, yields false. User ids are compared with ordinal, case-sensitive equality.
        /// </summary>
        private bool hasPermission(FilterFunction func, Permissions[] permissions, string userId)
        {            
            var useAD = ConfigManager.Instance.UseAD;
            foreach (Permissions p in permissions.Where(val => func(val)))
            {
                //check if the user has direct permission
                if (p.User != null && p.User.Id.Equals(userId))
                {
                    return true;
                }
                if (p.Group != null)
                {
                    try
                    {
                        //check AD first if its on
                        if (useAD && ADMgr.Instance.checkIfUserInGroup(userId, p.Group.Id))
                        {
                            return true;
                        }
                    }
                    catch (ArgumentException)
                    {
                        // The directory has no such group: this grant matches no one, and the grants
                        // after it are still examined.
                        continue; //the group doesn't exist
                    }

                    //recursively goes through the group tree
                    if (isUserInGroup(p.Group, userId))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Check if the user can do the passed in template if the permissions are inherited
        /// </summary>
        public bool UserHasPermissionByTemplateOnFolder(int id, string userId, PermissionEnum permission)
        {
            // Only the privacy and grants of the containing folder decide here; the template's own
            // settings are not read.
            Template template = TemplateMgr.Instance.getTemplate(id, false, false); 
            var path = template.Path;

            //if the path is empty it is the top folder so everyone can see it
            if (String.IsNullOrEmpty(path))
            {
                return true;
            }

            //get the folder that the template is in
            Template folder = TemplateMgr.Instance.getTemplateFolderByPath(path, true);

            if (!folder.isPrivate)
            {
                return true;
            }

            FilterFunction func = getFilterFunc(permission);

            return hasPermission(func, folder.Permissions, userId);
        }

        /// <summary>
        /// Check if the user can do the passed in template folder path
        /// </summary>
        public bool UserHasPermissionTemplate(string path, string userId, PermissionEnum permission)
        {
            //if the path is empty it is the top folder so everyone can see it
            if (String.IsNullOrEmpty(path))
            {
                return true;
            }

            //get the folder for the path
            Template folder = TemplateMgr.Instance.getTemplateFolderByPath(path, true);

            if (!folder.isPrivate)
            {
                return true;
            }

            FilterFunction func = getFilterFunc(permission);

            return hasPermission(func, folder.Permissions, userId);
        }

        /// <summary>
        /// Check if the user can do the passed in template if directly on setting
        /// </summary>
        public bool UserHasPermissionTemplate(int id, string userId, PermissionEnum permission)
        {
            //find if the template is private
            // A template without a WrappedPermissions row reads as public and is allowed.
            bool isPrivate = getTemplateisPrivate(id);

            //if it is public skip the rest and return true
            if (!isPrivate)
            {
                return true;
            }

            //get the permissions for the template
            List<Permissions> permissions = getTemplatePermissions(id);
            FilterFunction func = getFilterFunc(permission);

            return hasPermission(func, permissions.ToArray(), userId);
        }

        /// <summary>
        /// Gets if the template is private or not given the templates id
        /// since there is not an already existing Model for the template wrapper, this is necessary
        /// </summary>
        public bool getTemplateisPrivate(int id)
        {
            bool isPrivate = false;
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                // Only the first matching row is read, and its isPrivate column must be non-null
                // for the cast.
                cmd.CommandText = String.Format("SELECT * FROM {0} WHERE {1}={2};", WRAPPED_PERMISSIONS_TABLE, TEMPLATE_PERM_ID, id);
                SqlDataReader rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    isPrivate = (bool)rdr[IS_PRIVATE];
                }
                rdr.Close();
                conn.Close();
            }
            return isPrivate;
        }

        /// <summary>
        /// Gets the permissions for a certain template from its id
        /// </summary>
        public List<Permissions> getTemplatePermissions(int id)
        {
            List<Permissions> permissions = new List<Permissions>();
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = String.Format("SELECT * FROM {0} WHERE {1}={2};", TEMPLATES_PERMISSIONS_TABLE, TEMPLATE_PERM_ID, id);
                SqlDataReader rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    var p = readTemplatePermissions(conn, rdr);
                    permissions.Add(p);
                }
                // Closed before the lookups below because they reuse this connection, which can
                // hold only one open reader.
                rdr.Close();
                foreach (Permissions p in permissions)
                {
                    // The reader's stubs carry only an Id. Loading the full group gives
                    // isUserInGroup the members it walks.
                    if (p.Group != null)
                    {
                        p.Group = GroupMgr.Instance.getGroup(p.Group.Id, conn);
                    }
                    else if (p.User != null)
                    {
                        p.User = UserMgr.getUser(p.User.Id, conn);
                    }
                }
            }
            return permissions;
        }

        /// <summary>
        /// Check if the user can do the passed in pod if the permissions are inherited
        /// </summary>
        public bool UserHasPermissionByPodOnFolder(int id, string userId, PermissionEnum permission)
        {
            //get the pod for the path
            PodFile pod = PodMgr.Instance.getPodFile(id, false, false);
            var path = pod.Path;

            //if the path is empty it is the top folder so everyone can see it
            if (String.IsNullOrEmpty(path))
            {
                return true;
            }

            //get the folder that the pod is in
            PodFile folder = PodMgr.Instance.getPodFolderByPath(path);

            // Only the containing folder's privacy and grants decide here; the pod's own settings
            // are not read.
            if (!folder.isPrivate)
            {
                return true;
            }

            FilterFunction func = getFilterFunc(permission);

            return hasPermission(func, folder.Permissions, userId);
        }
        
        /// <summary>
        /// Checks if the user has the right to access the pod folder with the passed in path
        /// </summary>
        public bool UserHasPermissionPod(string path, string userId, PermissionEnum permission)
        {
            //if the path is empty it is the top folder so everyone can see it
            if (String.IsNullOrEmpty(path))
            {
                return true;
            }

            //get the folder for the path
            PodFile folder = PodMgr.Instance.getPodFolderByPath(path);

            if (!folder.isPrivate)
            {
                return true;
            }

            FilterFunction func = getFilterFunc(permission);

            return hasPermission(func, folder.Permissions, userId);

        }

        /// <summary>
        /// check if the pod is private and if so if the user is in one of the permissions
        /// </summary>
        public bool UserHasPermissionPod(int id, string userId, PermissionEnum permission)
        {

            //find if the pod is private
            // A pod missing from Rdlxs reads as public and is allowed.
            bool isPrivate = getPodisPrivate(id);

            //if it is public skip the rest and return true
            if (!isPrivate)
            {
                return true;
            }

            //get the permissions for the pod
            List<Permissions> permissions = getPodPermissions(id);
            FilterFunction func = getFilterFunc(permission);

            return hasPermission(func, permissions.ToArray(), userId);
        }

        /// <summary>
        /// Gets the permissions for a pod from the database based on the pod id
        /// </summary>
        public List<Permissions> getPodPermissions(int id)
        {
            List<Permissions> permissions = new List<Permissions>();
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = String.Format("SELECT * FROM {0} WHERE {1}={2};", POD_PERMISSIONS_TABLE, POD_PERM_ID, id);
                SqlDataReader rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    // Pod rows supply only the read and write flags. Run, Schedule and
                    // ReadGeneratedReport are not read from the row and keep their defaults.
                    var p = readPodPermissions(conn, rdr);
                    permissions.Add(p);
                }
                rdr.Close();
                foreach (Permissions p in permissions)
                {
                    if (p.Group != null)
                    {
                        p.Group = GroupMgr.Instance.getGroup(p.Group.Id, conn);
                    }
                    else if (p.User != null)
                    {
                        p.User = UserMgr.getUser(p.User.Id, conn);
                    }
                }
            }
            return permissions;
        }

        /// <summary>
        /// Gets if the pod is private or not given the pods id
        /// since there is not an already existing Model for the pod wrapper, this is necessary
        /// </summary>
        public bool getPodisPrivate(int id)
        {
            bool isPrivate = false;
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                // Pod privacy comes from the Rdlxs row keyed by Id, whereas template privacy comes
                // from WrappedPermissions keyed by TemplateId.
                cmd.CommandText = String.Format("SELECT * FROM {0} WHERE {1}={2};", PODS_TABLE, ID, id);
                SqlDataReader rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    isPrivate = (bool)rdr[IS_PRIVATE];
                }
                rdr.Close();
                conn.Close();
            }
            return isPrivate;
        }

        private Permissions readTemplatePermissions(SqlConnection conn, SqlDataReader rdr)
        {

            var permission = new Permissions()
            {
                Id = (int)rdr[ID],
                Read = (bool)rdr[READ],
                Write = (bool)rdr[WRITE],
                Run = (bool)rdr[RUN],
                Schedule = (bool)rdr[SCHEDULE],
                ReadGeneratedReport = (bool)rdr[READ_GEN_REPORT],
            };

            //get ids of group/user
            String groupId = null;
            if (!(rdr[GROUP_ID] is DBNull))
            {
                groupId = (string)rdr[GROUP_ID];
            }
            String userId = null;
            if (!(rdr[USER_ID] is DBNull))
            {
                userId = (string)rdr[USER_ID];
            }

            // When a row has both ids, only the group is kept. A row with neither leaves both null
            // and can never match in hasPermission.
            if (groupId != null)
            {
                permission.Group = new GroupModel()
                {
                    Id = groupId
                };
            }
            else if (userId != null)
            {
                permission.User = new UserReturnModel()
                {
                    Id = userId
                };
            }
            return permission;
        }

        private Permissions readPodPermissions(SqlConnection conn, SqlDataReader rdr)
        {

            var permission = new Permissions()
            {
                Id = (int)rdr[ID],
                Read = (bool)rdr[READ],
                Write = (bool)rdr[WRITE],
            };

            //get ids of group/user
            String groupId = null;
            if (!(rdr[GROUP_ID] is DBNull))
            {
                groupId = (string)rdr[GROUP_ID];
            }
            String userId = null;
            if (!(rdr[USER_ID] is DBNull))
            {
                userId = (string)rdr[USER_ID];
            }

            if (groupId != null)
            {
                permission.Group = new GroupModel()
                {
                    Id = groupId
                };
            }
            else if (userId != null)
            {
                permission.User = new UserReturnModel()
                {
                    Id = userId
                };
            }
            return permission;
        }

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(PermissionMgr));
        private static HashSet<int> processingTemplates = new HashSet<int>();

        /// <summary>
        /// Singleton; the private constructor makes Instance the only instance.
        /// </summary>
        public static PermissionMgr Instance { get; } = new PermissionMgr();

        private const string GROUPS_TABLE = "Groups";
        private const string ID = "Id";
        private const string PARAM_ID = "@Id";
        private const string NAME = "Name";
        private const string PARAM_NAME = "@Name";
        private const string DESCRIPTION = "Description";
        private const string PARAM_DESCRIPTION = "@Description";

        private const string GROUP_MEM_TABLE = "GroupMembership";
        private const string PARENT_ID = "PARENT_ID";
        private const string PARAM_PARENT_ID = "@PARENT_ID";
        private const string CHILD_GROUP_ID = "CHILD_GROUP_ID";
        private const string PARAM_CHILD_GROUP_ID = "@CHILD_GROUP_ID";

        private const string USER_MEM_TABLE = "UserMembership";
        private const string CHILD_USER_ID = "CHILD_USER_ID";
        private const string PARAM_CHILD_USER_ID = "@CHILD_USER_ID";

        private const string POD_PERMISSIONS_TABLE = "PodPermissions";
        private const string TEMPLATES_PERMISSIONS_TABLE = "TemplatePermissions";
        private const string WRAPPED_PERMISSIONS_TABLE = "WrappedPermissions";
        private const string IS_PRIVATE = "isPrivate";
        private const string PARAM_IS_PRIVATE = "@isPrivate";
        private const string POD_PERM_ID = "PodId";
        private const string PARAM_POD_PERM_ID = "@PodId";
        private const string TEMPLATE_PERM_ID = "TemplateId";
        private const string PARAM_TEMPLATE_PERM_ID = "@TemplateId";
        private const string USER_ID = "UserId";
        private const string PARAM_USER_ID = "@UserId";
        private const string GROUP_ID = "GroupId";
        private const string PARAM_GROUP_ID = "@GroupId";
        private const string READ = "isRead";
        private const string PARAM_READ = "@isRead";
        private const string WRITE = "isWrite";
        private const string PARAM_WRITE = "@isWrite";
        private const string RUN = "isRun";
        private const string PARAM_RUN = "@isRun";
        private const string SCHEDULE = "isSchedule";
        private const string PARAM_SCHEDULE = "@isSchedule";
        private const string READ_GEN_REPORT = "isReadGenReport";
        private const string PARAM_READ_GEN_REPORT = "@isReadGenReport";

        private const string PODS_TABLE = "Rdlxs";
    }
}
