/*
 * Finds groups and users whose names contain a search text and returns them in one list, groups
 * before users. A private constructor and the static Instance property give one shared manager.
 * getMembers opens one connection and runs a LIKE query on the groups table, the users table, or
 * both, reusing one command object. Each row is mapped by readMemberFromGroup or
 * readMemberFromUser.
 */
using obviLor.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.DirectoryServices.AccountManagement;
using System.Net.Http;
using System.Security.Principal;

namespace obviLor.Controllers.Managers
{
    public sealed class MemberMgr : DbMgr
    {

        private MemberMgr() { }
        /// <summary>
        /// Gets the groups and/or users whose names contain the query text
        /// </summary>
        public IEnumerable<MemberModel> getMembers(string queryParam, bool getGroups, bool getUsers, int size, bool purify = true)
        {
            var list = new List<MemberModel>();
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();

                SqlCommand cmd = conn.CreateCommand();

                //if groups is true get the matching groups
                if (getGroups)
                {
                    // Only the group query is capped by size through TOP; the user query below
                    // returns every match. For example, size 5 with text "ad" returns at most five
                    // groups but any number of users.
                    cmd.CommandText = String.Format("SELECT TOP {0} {1},{2} FROM {3} ", size, ID, NAME, GROUPS_TABLE)
                                    + String.Format("WHERE {0} LIKE {1};", NAME, PARAM_NAME);
                    cmd.Parameters.Add(PARAM_NAME, System.Data.SqlDbType.NVarChar);
                    // The text is wrapped in wildcards and bound as a parameter. An empty or null
                    // queryParam yields "%%", which matches every row with a non-null name.
                    cmd.Parameters[PARAM_NAME].Value = ("%" + queryParam + "%");
                    SqlDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        var member = readMemberFromGroup(rdr);

                        list.Add(member);
                    }
                    // The user query reuses this command and connection, so this reader must be
                    // closed before the next ExecuteReader.
                    rdr.Close();
                }



                //if user is true get the matching users
                if (getUsers)
                {
                    cmd.CommandText = String.Format("SELECT {0},{1} FROM {2} ", ID, USER_NAME, USER_TABLE)
                                    + String.Format("WHERE {0} LIKE {1};", USER_NAME, PARAM_USER_NAME);
                    // When both flags are set, the command still holds @Name from the group query,
                    // so the user text binds under its own parameter name.
                    cmd.Parameters.Add(PARAM_USER_NAME, System.Data.SqlDbType.NVarChar);
                    cmd.Parameters[PARAM_USER_NAME].Value = ("%" + queryParam + "%");
                    SqlDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        var member = readMemberFromUser(rdr);

                        list.Add(member);
                    }
                    rdr.Close();
                }
                conn.Close();
            }

            return list;
        }

        public static MemberModel readMemberFromGroup(SqlDataReader rdr)
        {
            // The casts to string throw InvalidCastException if a row has a NULL Id or Name.
            return new MemberModel()
            {
                Id = (string)rdr[ID],
                Name = (string)rdr[NAME],
                isGroup = true
            };
        }

        public static MemberModel readMemberFromUser(SqlDataReader rdr)
        {
            // Same shape as a group row, but the name comes from the UserName column and isGroup
            // is false.
            return new MemberModel()
            {
                Id = (string)rdr[ID],
                Name = (string)rdr[USER_NAME],
                isGroup = false,
            };

        }

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(MemberMgr));
        private static HashSet<int> processingTemplates = new HashSet<int>();

        /// <summary>
        /// Created once when the type initializes; callers reach the manager only through this
        /// property.
        /// </summary>
        public static MemberMgr Instance { get; } = new MemberMgr();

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
    }
}
