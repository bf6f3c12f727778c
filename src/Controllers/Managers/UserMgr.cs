/*
 * Handles local user accounts. login checks a name and password through the ASP.NET Identity
 * manager over its Entity Framework store. getUser reads one row of the AspNetUsers table by Id
 * over a connection the caller has already opened, then maps that row with readUser.
 */
using System.Data.SqlClient;
using log4net;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using obviLor.Models;

namespace obviLor.Controllers.Managers
{
    public sealed class UserMgr : DbMgr
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(UserMgr));

        /// <summary>
        /// Created once when the class is first used, and the private constructor stops callers
        /// from making more.
        /// </summary>
        private static UserMgr instance = new UserMgr();

        public static UserMgr Instance => instance;

        private UserMgr()
        {
        }

        private const string USER_TABLE = "AspNetUsers";
        private const string ID = "Id";
        private const string PARAM_ID = "@Id";
        private const string USER_NAME = "UserName";
        private const string PARAM_USER_NAME = "@UserName";

        #region Public Methods

        //-------------------------------
        // Public Methods
        //-------------------------------
        /// <summary>
        /// Whether a local account has this user name and password.
        /// </summary>
        public bool login(string userName, string password)
        {
            // A new manager is built for each call and disposed when the using block ends.
            using (var manager = new ApplicationUserManager(new UserStore<ApplicationUser>(new ApplicationDbContext())))
            {
                ApplicationUser user = manager.FindByName(userName);
                // An unknown name returns false without any password check.
                return user != null && manager.CheckPassword(user, password);
            }
        }

        public void logout()
        {
        }

        public bool createUser(string userName, string password, UserType userType)
        {
            return true;
        }

        public void deleteUser(string userName)
        {
        }

        public bool updateUser(string userName, string password, UserType userType)
        {
            return true;
        }

        /// <summary>
        /// The connection must already be open and is left open for the caller. Returns null when
        /// no row matches.
        /// </summary>
        public static UserReturnModel getUser(string id, SqlConnection conn)
        {
            // gets the specified id
            var cmd = conn.CreateCommand();
            // build the query
            cmd.CommandText = string.Format("SELECT * FROM {0} WHERE {1}={2}", USER_TABLE,
                ID, PARAM_ID);
            // add the parameters
            cmd.Parameters.Add(PARAM_ID, System.Data.SqlDbType.NVarChar);
            // The id travels as a parameter. Only the table and column names come from the
            // constants into the SQL text.
            cmd.Parameters[PARAM_ID].Value = id;

            using (cmd)
            using (var rdr = cmd.ExecuteReader())
            {
                UserReturnModel item = null;
                // Only the first matching row is mapped, and any further rows are ignored.
                if (rdr.Read())
                {
                    item = readUser(rdr);
                }
                // The reader is closed also when Read or readUser throws, so the caller's
                // connection is free again.
                rdr.Close();
                return item;
            }
        }

        /// <summary>
        /// Expects the reader on a row with Id and UserName columns. A DBNull in either makes the
        /// string cast throw.
        /// </summary>
        public static UserReturnModel readUser(SqlDataReader rdr)
        {
            UserReturnModel user = new UserReturnModel()
            {
                Id = (string)rdr[ID],
                Username = (string)rdr[USER_NAME]
            };

            return user;
        }

        #endregion
    }
}
