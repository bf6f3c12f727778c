/*
 * Stores groups in the Groups table, with nested groups and users linked through the
 * GroupMembership and UserMembership tables, and reads them back as GroupModel trees. Writes go
 * through the async createGroup, which first rejects a cycle and a name used by another group,
 * then has the overload build one batched command that inserts or updates the group and rewrites
 * its membership rows. Reads build a group with readGroup and fill its members: populateGroup
 * walks the stored membership tables recursively on one open connection, while populateAdGroup
 * takes users from the directory when ConfigManager's UseAD is set.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

using obviLor.Models;
using obviLor.Exceptions;
using log4net;

namespace obviLor.Controllers.Managers
{
    /**
     * This singleton class is responsible for loading, saving and deleting groups.
     */
    public sealed class GroupMgr : DbMgr
    {
        #region Member variables

        private static readonly ILog Log = LogManager.GetLogger(typeof(GroupMgr));

        private static HashSet<int> processingTemplates = new HashSet<int>();

        private GroupMgr()
        {
        }
        private const string GROUPS_TABLE = "Groups";
        private const string ID = "Id";
        private const string PARAM_ID = "@Id";
        private const string NAME = "Name";
        private const string PARAM_NAME = "@Name";
        private const string DESCRIPTION = "Description";
        private const string PARAM_DESCRIPTION = "@Description";

        private const string USER_TABLE = "AspNetUsers";
        private const string USER_NAME = "UserName";
        private const string PARAM_USER_NAME = "@UserName";

        private const string GROUP_MEM_TABLE = "GroupMembership";
        private const string PARENT_ID = "PARENT_ID";
        private const string PARAM_PARENT_ID = "@PARENT_ID";
        private const string CHILD_GROUP_ID = "CHILD_GROUP_ID";
        private const string PARAM_CHILD_GROUP_ID = "@CHILD_GROUP_ID";

        private const string USER_MEM_TABLE = "UserMembership";
        private const string CHILD_USER_ID = "CHILD_USER_ID";
        private const string PARAM_CHILD_USER_ID = "@CHILD_USER_ID";
        #endregion

        #region Member functions
        /// <summary>
        /// Checks each direct child before anything is written. A child whose Id equals the group's
        /// own is a self-reference; otherwise the child's stored tree is loaded and searched for
        /// the group's Id by recursiveGroupCheck. Example: saving A with child B, where the stored
        /// B contains C and C contains A, throws with chain A/C/A/.
        /// </summary>
        private void checkCircularReference(GroupModel model, SqlConnection conn)
        {
            if (model.ChildGroups == null)
                return;
            foreach (GroupModel child in model.ChildGroups)
            {
                if (child.Id == model.Id)
                    throw new CircularReferenceException("Circular reference detected in create group. Chain is \"" + model.Name + "/" + model.Name + "\"");
                else
                {
                    GroupModel childRead = getGroup(child.Id, conn);
                    // In directory mode getGroup loads no child groups, so the stored nesting is read here.
                    if (childRead != null && ConfigManager.Instance.UseAD)
                        populateGroup(childRead, conn);
                    if (childRead?.ChildGroups != null)
                    {
                        this.recursiveGroupCheck(childRead, model.Id, model.Name + "/");
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first search of grp's loaded children for parentId, appending each visited name to
        /// chain. It throws on the first match and otherwise returns false, so callers learn of a
        /// cycle only through the exception. grp.ChildGroups must be non-null, which the caller
        /// checks before the first call.
        /// </summary>
        private bool recursiveGroupCheck(GroupModel grp, string parentId, string chain)
        {
            foreach (GroupModel child in grp.ChildGroups)
            {
                if (child.Id == parentId)
                    throw new CircularReferenceException("Circular reference detected in create group. Chain is \"" + chain + child.Name + "/\"");
                else if (child.ChildGroups != null)
                    if (recursiveGroupCheck(child, parentId, chain + child.Name + "/")) throw new CircularReferenceException("Circular reference detected in create group. Chain is \"" + chain + child.Name + "/\"");
            }
            return false;
        }

        /// <summary>
        /// Counts groups with this name other than the one being saved, so an update may keep its
        /// own name. A new group has a null Id, sent as "", so every row with the name counts
        /// unless a row's Id is itself "". Any count above zero throws DuplicateGroupnameException.
        /// </summary>
        private void checkDuplicateName(GroupModel grp, SqlConnection conn)
        {
            SqlCommand cmd = conn.CreateCommand();
            cmd.CommandText = String.Format("SELECT COUNT(*) AS Rows FROM {0} WHERE {1} = {2} AND {3} <> {4};",
                GROUPS_TABLE,
                NAME, 
                PARAM_NAME,
                ID,
                PARAM_ID);
            cmd.Parameters.Add(PARAM_NAME, SqlDbType.NVarChar);
            cmd.Parameters[PARAM_NAME].Value = grp.Name;
            cmd.Parameters.Add(PARAM_ID, SqlDbType.NVarChar);
            cmd.Parameters[PARAM_ID].Value = grp.Id ?? "";

            SqlDataReader rdr = cmd.ExecuteReader();
            int i = 0;
            if (rdr.Read())
            {
                i = (int) rdr["Rows"];
            }
            rdr.Close();

            if (i > 0)
                throw new DuplicateGroupnameException("Group name " + grp.Name + " already exists.");
        }

        //Instantiate a SqlCommand object, supply it with a CommandText property consisting of the SQL statement you want to execute against the database,
        //and execute the command by using one of the four Execute or ExecuteAsync methods.
        public async Task createGroup(GroupModel model, bool purify = true)
        {
            // Runs both checks and then the command built by the overload, all on one connection,
            // so either check throws before anything is written. The batch runs as a single
            // command with no explicit transaction.
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                this.checkCircularReference(model, conn);

                this.checkDuplicateName(model, conn);
                SqlCommand cmd = conn.CreateCommand();
                this.createGroup(model, conn, cmd);
                await cmd.ExecuteNonQueryAsync();

                conn.Close();
            }
        }

        /// <summary>
        /// Builds, but does not run, one batched statement in cmd for the caller to execute. With
        /// createADGroup the model's own Id is kept and the insert path is always taken; otherwise
        /// a non-empty Id means update and a null or empty one means insert under a fresh GUID,
        /// written back to model.Id so the caller sees it.
        /// </summary>
        public void createGroup(GroupModel model, SqlConnection conn, SqlCommand cmd, bool createADGroup = false)
        {
            string id = Guid.NewGuid().ToString();
            if (createADGroup)
            {
                id = model.Id;
            }
            // On update, the child-group and child-user rows for this parent are deleted and then
            // re-inserted from the model, so the stored lists end up matching the model.
            if (model.Id != null && model.Id.Length > 0 && !createADGroup) // update group
            {
                // The WHERE clause uses @Id, which is added below, after the child loops, together
                // with @Name and @Description.
                id = model.Id;

                cmd.CommandText = String.Format("UPDATE {0} ", GROUPS_TABLE);
                cmd.CommandText += String.Format("SET {0} = {1}, {2} = {3} ",
                    NAME, PARAM_NAME,
                    DESCRIPTION, PARAM_DESCRIPTION);
                cmd.CommandText += String.Format("WHERE {0} = {1};",
                    ID, PARAM_ID);

                // Delete group memberships for this group before recreating them
                cmd.CommandText += String.Format("DELETE FROM {0} WHERE {1} = {2}; ",
                    GROUP_MEM_TABLE,
                    PARENT_ID,
                    PARAM_PARENT_ID);
                cmd.CommandText += String.Format("DELETE FROM {0} WHERE {1} = {2}; ",
                    USER_MEM_TABLE,
                    PARENT_ID,
                    PARAM_PARENT_ID);
                // @PARENT_ID drives both deletes; the re-inserted rows use their own numbered
                // parent parameters, set to the same id.
                cmd.Parameters.Add(PARAM_PARENT_ID, SqlDbType.NVarChar);
                cmd.Parameters[PARAM_PARENT_ID].Value = id;
            }
            else   // Create group
            {
                model.Id = id;

                cmd.CommandText = String.Format("INSERT INTO {0} ", GROUPS_TABLE);
                cmd.CommandText += String.Format("({0},{1}, {2})", ID,NAME, DESCRIPTION);
                cmd.CommandText += "VALUES";
                cmd.CommandText += String.Format("({0}, {1}, {2});",
                                    PARAM_ID, PARAM_NAME, PARAM_DESCRIPTION);
            }

            // One counter numbers the parameters of every child row, groups and users alike, so no
            // name repeats within the batch. Example: two child groups and one user give @Id0 and
            // @Id1 with their @PARENT_ID and @CHILD_GROUP_ID partners, then @Id2, @PARENT_ID2 and
            // @CHILD_USER_ID2 for the user. Each membership row gets its own fresh GUID as Id.
            int paramCount = 0;

            if(model.ChildGroups != null)
            {
                foreach (GroupModel child in model.ChildGroups)
                {
                    // NOTE: Execute an INSERT statement for each child of the group. Requires that we ensure
                    // params are unique & increment param count for next iteration of the loop.
                    cmd.CommandText += String.Format("INSERT INTO {0} ", GROUP_MEM_TABLE);
                    cmd.CommandText += String.Format("({0},{1}, {2})", ID,PARENT_ID, CHILD_GROUP_ID);
                    cmd.CommandText += "VALUES";
                    cmd.CommandText += String.Format("({0}, {1}, {2});",
                                        PARAM_ID + paramCount, PARAM_PARENT_ID + paramCount, PARAM_CHILD_GROUP_ID + paramCount);


                    cmd.Parameters.Add(PARAM_ID + paramCount, SqlDbType.NVarChar);
                    cmd.Parameters[PARAM_ID + paramCount].Value = Guid.NewGuid().ToString();
                    cmd.Parameters.Add(PARAM_PARENT_ID + paramCount, SqlDbType.NVarChar);
                    cmd.Parameters[PARAM_PARENT_ID + paramCount].Value = id;
                    cmd.Parameters.Add(PARAM_CHILD_GROUP_ID + paramCount, SqlDbType.NVarChar);
                    cmd.Parameters[PARAM_CHILD_GROUP_ID + paramCount].Value = child.Id;
                    paramCount++;
                }
            }
            if(model.ChildUsers != null)
            {
                foreach (UserReturnModel child in model.ChildUsers)
                {
                    // NOTE: Execute an INSERT statement for each child of the group. Requires that we ensure
                    // params are unique & increment param count for next iteration of the loop.
                    cmd.CommandText += String.Format("INSERT INTO {0} ", USER_MEM_TABLE);
                    cmd.CommandText += String.Format("({0},{1}, {2})", ID,PARENT_ID, CHILD_USER_ID);
                    cmd.CommandText += "VALUES";
                    cmd.CommandText += String.Format("({0}, {1}, {2});",
                                        PARAM_ID + paramCount, PARAM_PARENT_ID + paramCount, PARAM_CHILD_USER_ID + paramCount);


                    cmd.Parameters.Add(PARAM_ID + paramCount, SqlDbType.NVarChar);
                    cmd.Parameters[PARAM_ID + paramCount].Value = Guid.NewGuid().ToString();
                    cmd.Parameters.Add(PARAM_PARENT_ID + paramCount, SqlDbType.NVarChar);
                    cmd.Parameters[PARAM_PARENT_ID + paramCount].Value = id;
                    cmd.Parameters.Add(PARAM_CHILD_USER_ID + paramCount, SqlDbType.NVarChar);
                    cmd.Parameters[PARAM_CHILD_USER_ID + paramCount].Value = child.Id;
                    paramCount++;
                }
            }
            // Only need for insert. Add one param for update is ok, you won't use the others we duplicated
            cmd.Parameters.Add(PARAM_ID, SqlDbType.NVarChar);
            // Parameters bind by name, so adding @Id, @Name and @Description after the child rows
            // works for both the update and the insert text.
            cmd.Parameters[PARAM_ID].Value = id;
            
            // Common to both update and insert
            cmd.Parameters.Add(PARAM_NAME, SqlDbType.NVarChar);
            cmd.Parameters[PARAM_NAME].Value = model.Name;
            cmd.Parameters.Add(PARAM_DESCRIPTION, SqlDbType.NVarChar);
            // A null description is sent as SQL NULL; readGroup turns NULL back into "", so it
            // does not read back as null.
            cmd.Parameters[PARAM_DESCRIPTION].Value = (object)model.Description ?? DBNull.Value;
        }

        /// <summary>
        /// Returns every group ordered by name with only Id, Name and Description filled; no
        /// membership is loaded.
        /// </summary>
        public IEnumerable<GroupModel> getAllGroups(bool purify = true)
        {
            List<GroupModel> grps = new List<GroupModel>();

            // Main database call to get the group
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = String.Format("SELECT * FROM {0} ORDER BY {1};", GROUPS_TABLE, NAME);
                SqlDataReader rdr = cmd.ExecuteReader();

                while (rdr.Read())
                {
                    GroupModel grp = readGroup(rdr);

                    grps.Add(grp);
                }
                rdr.Close();

                conn.Close();
            }

            return grps;
        }

        /// <summary>
        /// Pages in name order: the rows after startIndex, as ROW_NUMBER starts at 1.
        /// PageNum is startIndex / pageSize in integer division, e.g. 20 / 10 = 2, and a pageSize
        /// of 0 throws DivideByZeroException.
        /// </summary>
        public PagedResult<GroupModel> getGroupsPaged(int pageSize, int startIndex, bool purify = true)
        {
            PagedResult<GroupModel> retval = new PagedResult<GroupModel> ();
            retval.PageSize = pageSize;
            List<GroupModel> grps = new List<GroupModel>();
            retval.Data = grps;


            // Main database call to get the group
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                // With the RowNum filter below, this keeps RowNum startIndex+1 through
                // startIndex+pageSize. Example: startIndex 20 and pageSize 10 give endIndex 31, so
                // rows 21 to 30.
                int endIndex = startIndex + pageSize + 1;

                cmd.CommandText = String.Format("SELECT COUNT(*) AS Rows FROM {0}", GROUPS_TABLE);
                SqlDataReader rdr = cmd.ExecuteReader();
                int i = 0;
                if (rdr.Read())
                {
                    i = (int)rdr["Rows"];
                }

                // TotalNumItems counts every group, not just this page.
                retval.TotalNumItems = i;
                retval.PageNum = startIndex / pageSize;
                rdr.Close();
                
                cmd = conn.CreateCommand();
                // startIndex and endIndex are ints, so they are formatted into the SQL text rather
                // than passed as parameters.
                cmd.CommandText = String.Format("SELECT * FROM (SELECT ROW_NUMBER() OVER (ORDER BY {0}) AS RowNum, * FROM {1}) AS RowConstrainedResult WHERE RowNum > {2} AND RowNum < {3} ORDER BY RowNum;", 
                    NAME,
                    GROUPS_TABLE, 
                    startIndex, 
                    endIndex);

                rdr = cmd.ExecuteReader();

                while (rdr.Read())
                {
                    GroupModel grp = readGroup(rdr);

                    grps.Add(grp);
                }
                // The reader is closed before populateGroup because that method runs its own
                // queries on this connection, and a SqlConnection allows one open reader at a time
                // unless MARS is enabled.
                rdr.Close();

                foreach (GroupModel grp in grps)
                {
                    // Members come from the stored membership tables here even in directory mode,
                    // unlike getGroup.
                    populateGroup(grp, conn);
                }

                conn.Close();
            }

            return retval;
        }

        /// <summary>
        /// Returns the group with this Id, or null when no row matches. In directory mode only
        /// ChildUsers is filled, from the directory; otherwise both child lists come from the
        /// stored tables recursively. The connection must already be open.
        /// </summary>
        public GroupModel getGroup(string groupId, SqlConnection conn)
        {
            SqlCommand cmd = conn.CreateCommand();
            cmd.CommandText = String.Format("SELECT * FROM {0} WHERE {1} = {2};", 
                GROUPS_TABLE, 
                ID, 
                PARAM_ID);
            cmd.Parameters.Add(PARAM_ID, SqlDbType.NVarChar);
            cmd.Parameters[PARAM_ID].Value = groupId;

            SqlDataReader rdr = cmd.ExecuteReader();

            GroupModel grp = null;
            if (rdr.Read())
            {
                grp = readGroup(rdr);
            }
            rdr.Close();

            if (grp != null)
            {
                bool useAD = ConfigManager.Instance.UseAD;
                if (useAD)
                {
                    populateAdGroup(grp);
                }
                else
                {
                    populateGroup(grp, conn);
                }
            }




            return grp;
        }

        /// <summary>
        /// Removes the group row and every GroupMembership row that lists it as a child, in one
        /// batched command; an unknown id affects no rows.
        /// </summary>
        public void deleteGroup(string groupId)
        {
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();

                // Delete the group from groups
                cmd.CommandText = String.Format(
                    "DELETE FROM {0} WHERE {1} = {2};", 
                    GROUPS_TABLE, 
                    ID, 
                    PARAM_ID);
                cmd.Parameters.Add(PARAM_ID, SqlDbType.NVarChar);
                cmd.Parameters[PARAM_ID].Value = groupId;

                // Delete the group from any parents
                cmd.CommandText += String.Format(
                    "DELETE FROM {0} WHERE {1} = {2};",
                    GROUP_MEM_TABLE,
                    CHILD_GROUP_ID,
                    PARAM_CHILD_GROUP_ID);
                cmd.Parameters.Add(PARAM_CHILD_GROUP_ID, SqlDbType.NVarChar);
                cmd.Parameters[PARAM_CHILD_GROUP_ID].Value = groupId;

                cmd.ExecuteNonQuery();

                conn.Close();
            }
        }
        
        /// <summary>
        /// Looks the group up in the directory by SID, using grp.Id as the SID, within the domain
        /// and container from ConfigManager. GetMembers(true) also follows nested groups, and each
        /// member becomes a UserReturnModel with its SamAccountName and SID string. ChildUsers is
        /// always replaced, with an empty array when the group is not found; ChildGroups is left
        /// untouched.
        /// </summary>
        public void populateAdGroup(GroupModel grp)
        {
            List<UserReturnModel> users = new List<UserReturnModel>();
            using (PrincipalContext context = new PrincipalContext(
                ContextType.Domain, ConfigManager.Instance.ADDomain, ConfigManager.Instance.ADContainer))
            {
                using (GroupPrincipal group = GroupPrincipal.FindByIdentity(context, IdentityType.Sid, grp.Id))
                {
                    // A group the directory doesn't know has no members there.
                    if (group != null)
                    {
                        using (PrincipalSearchResult<Principal> members = group.GetMembers(true))
                        {
                            foreach (Principal member in members)
                            {
                                users.Add(new UserReturnModel
                                {
                                    Username = member.SamAccountName,
                                    Id = member.Sid.ToString()
                                });
                                // Each Principal from the search is disposed once its name and SID
                                // are copied.
                                member.Dispose();
                            }
                        }
                    }
                }
            }
            grp.ChildUsers = users.ToArray();
        }

        /// <summary>
        /// Fills grp's child groups and child users from the membership tables, recursing into each
        /// child group on the same open connection. Ids are read first and the reader closed, so
        /// the per-id lookups and the recursion can query this connection. A list with no stored
        /// ids leaves the matching property unchanged.
        /// </summary>
        public void populateGroup(GroupModel grp, SqlConnection conn)
        {
            SqlCommand cmd = conn.CreateCommand();

            // populate child groups
            cmd.CommandText = String.Format("SELECT * FROM {0} WHERE {1}={2}", 
                GROUP_MEM_TABLE, 
                PARENT_ID, 
                PARAM_PARENT_ID);
            cmd.Parameters.Add(PARAM_PARENT_ID, SqlDbType.NVarChar);
            cmd.Parameters[PARAM_PARENT_ID].Value = grp.Id;

            SqlDataReader rdr = cmd.ExecuteReader();
            List<string> ids = new List<string>();

            while (rdr.Read())
            {
                string child_id = readGroupId(rdr);
                ids.Add(child_id);
            }
            rdr.Close();

            List<GroupModel> child_groups = new List<GroupModel>();
            int index = 0;
            // Each pass reuses cmd with new text and a new parameter @Id{index}; the earlier
            // parameters stay attached but are not referenced. ChildGroups is reassigned after
            // each pass and ends with every child found, and an id with no Groups row adds
            // nothing.
            foreach (string cid in ids)
            {
                cmd.CommandText = String.Format("SELECT * FROM {0} WHERE {1}={2}", 
                    GROUPS_TABLE, 
                    ID, 
                    PARAM_ID+index);
                cmd.Parameters.Add(PARAM_ID + index, SqlDbType.NVarChar);
                cmd.Parameters[PARAM_ID + index].Value = cid;

                rdr = cmd.ExecuteReader();

                while (rdr.Read())
                {
                    child_groups.Add(readGroup(rdr));
                }
                rdr.Close();

                foreach (GroupModel child_grp in child_groups)
                {
                    populateGroup(child_grp, conn);
                }
                grp.ChildGroups = child_groups.ToArray();
                ++index;
            }

            // A new command starts the user lookup, so the group queries' parameters do not carry
            // over; index keeps counting, so with two child groups the first user parameter is
            // @Id2.
            cmd = conn.CreateCommand();

            // populate child users
            cmd.CommandText = String.Format("SELECT * FROM {0} WHERE {1}={2}", 
                USER_MEM_TABLE, 
                PARENT_ID, 
                PARAM_PARENT_ID);
            cmd.Parameters.Add(PARAM_PARENT_ID, SqlDbType.NVarChar);
            cmd.Parameters[PARAM_PARENT_ID].Value = grp.Id;

            rdr = cmd.ExecuteReader();
            ids = new List<string>();

            while (rdr.Read())
            {
                ids.Add(readUserId(rdr));
            }
            rdr.Close();

            List<UserReturnModel> child_users = new List<UserReturnModel>();

            // Users are matched on AspNetUsers.Id; ChildUsers is reassigned after each id and ends
            // with all users found.
            foreach (string cid in ids)
            {
                cmd.CommandText = String.Format("SELECT * FROM {0} WHERE {1}={2}",
                    USER_TABLE,
                    ID,
                    PARAM_ID + index);
                cmd.Parameters.Add(PARAM_ID + index, SqlDbType.NVarChar);
                cmd.Parameters[PARAM_ID + index].Value = cid;

                rdr = cmd.ExecuteReader();

                while (rdr.Read())
                {
                    UserReturnModel child_user = readUser(rdr);
                    child_users.Add(child_user);
                }
                rdr.Close();

                grp.ChildUsers = child_users.ToArray();
                ++index;
            }
        }

        /**
         * Read the groupid.
         */
        public static string readGroupId(SqlDataReader rdr)
        {
            // Reads the child id column of a GroupMembership row; the cast needs a non-NULL
            // string.
            return (string)rdr[CHILD_GROUP_ID];
        }

        /**
         * Read the userid.
         */
        public static string readUserId(SqlDataReader rdr)
        {
            // Reads the child id column of a UserMembership row; the cast needs a non-NULL string.
            return (string)rdr[CHILD_USER_ID];
        }
        
        /**
         * Read the group.
         */
        public static GroupModel readGroup(SqlDataReader rdr)
        {
            // Maps one Groups row; a NULL Description becomes "", while Id and Name must be
            // non-NULL strings for the casts to succeed.
            GroupModel grp = new GroupModel
            {
                Id = (string)rdr[ID],
                Name = (string) rdr[NAME],
                Description = rdr[DESCRIPTION] is DBNull ? "" : (string)rdr[DESCRIPTION]
            };
            return grp;
        }

        /**
         * Read the user.
         */
        public static UserReturnModel readUser(SqlDataReader rdr)
        {
            // Maps one AspNetUsers row to its Id and UserName.
            UserReturnModel user = new UserReturnModel
            {
                Id = (string)rdr[ID],
                Username = (string)rdr[USER_NAME]
            };
            return user;
        }
        #endregion

        /// <summary>
        /// Created once by the auto-property initializer; the private constructor makes this the
        /// only instance.
        /// </summary>
        public static GroupMgr Instance { get; } = new GroupMgr();
    }
}
