using obviLor.BusinessLogic;
using obviLor.Models;
using net.windward.api.csharp;
using net.windward.tags;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Threading.Tasks;
using System.Web;
using WindwardArrow.net.windward.arrow.datasource;
using WindwardArrow.net.windward.arrow.schedule;
using WindwardArrow.net.windward.arrow.tools;

namespace obviLor.Controllers.Managers
{
    /// <summary>
    /// Manages database operations for operations pertaining to Templates.
    /// </summary>
    public sealed class TemplateMgr : DbMgr
    {

        /// <summary>
        /// The instance of <see cref="TemplateMgr"/>.
        /// </summary>
        public static TemplateMgr Instance { get; } = new TemplateMgr();

        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(TemplateMgr));

        #region DB GLOBAL VARIABLES

        /// <summary>
        /// Table and column names are placed into SQL text. Each PARAM_ constant is its column name
        /// with an @ prefix, so the same name serves as the parameter placeholder. Several
        /// constants share one value: RUN_REPORT_TEMPLATE_ID and TEMPLATE_PERM_ID are both
        /// TemplateId, and NAME, DATASOURCE_NAME and VARIABLE_NAME are all name. This is why the
        /// readers of the Datasources and Variables tables can index their rows by NAME.
        /// </summary>
        private const string TEMPLATES_TABLE = "Templates";
        private const string DATASOURCES_TABLE = "Datasources";
        private const string VARIABLES_TABLE = "Variables";
        private const string TEMPLATE_POD_TABLE = "TemplatePod";
        private const string DOCLET_TABLE = "Pod";
        private const string POD_FILE_TABLE = "Rdlxs";
        private const string GROUPS_TABLE = "Groups";
        private const string RUN_REPORT_TABLE = "RunReport";
        private const string RUN_REPORT_TEMPLATE_ID = "TemplateId";
        private const string PARAM_RUN_REPORT_TEMPLATE_ID = "@" + RUN_REPORT_TEMPLATE_ID;
        private const string TEMPLATES_PERMISSIONS_TABLE = "TemplatePermissions";
        private const string ID = "ID";
        private const string PARAM_ID = "@" + ID;
        private const string TEMPLATE_PERM_ID = "TemplateId";
        private const string PARAM_TEMPLATE_PERM_ID = "@" + TEMPLATE_PERM_ID;
        private const string USER_ID = "UserId";
        private const string PARAM_USER_ID = "@" + USER_ID;
        private const string GROUP_ID = "GroupId";
        private const string PARAM_GROUP_ID = "@" + GROUP_ID;
        private const string READ = "isRead";
        private const string PARAM_READ = "@" + READ;
        private const string WRITE = "isWrite";
        private const string PARAM_WRITE = "@" + WRITE;
        private const string RUN = "isRun";
        private const string PARAM_RUN = "@" + RUN;
        private const string SCHEDULE = "isSchedule";
        private const string PARAM_SCHEDULE = "@" + SCHEDULE;
        private const string READ_GEN_REPORT = "isReadGenReport";
        private const string PARAM_READ_GEN_REPORT = "@" + READ_GEN_REPORT;
        /// <summary>
        /// The wrapped table holds one row per template with its isPrivate and isSeparate flags,
        /// keyed by TemplateId. createTemplate inserts that row and updateTemplatePermissions only
        /// updates it. The TemplatePermissions table holds the individual grant rows.
        /// </summary>
        private const string TEMPLATES_WRAPPED_PERMISSIONS_TABLE = "WrappedPermissions";
        private const string IS_PRIVATE = "isPrivate";
        private const string PARAM_IS_PRIVATE = "@" + IS_PRIVATE;
        private const string IS_SEPARATE = "isSeparate";
        private const string PARAM_IS_SEPARATE = "@" + IS_SEPARATE;

        // Templates
        private const string TEMPLATE_ID = "Id";
        /// <summary>
        /// The Templates key column Id is also the column that readPermissions reads as a grant's
        /// own Id.
        /// </summary>
        private const string PARAM_TEMPLATE_ID = "@" + TEMPLATE_ID;
        private const string OWNER_ID = "ownerId";
        private const string PARAM_TEMPLATE_OWNER_ID = "@" + OWNER_ID;
        private const string PATH = "path";
        private const string PARAM_TEMPLATE_PATH = "@" + PATH;
        private const string NAME = "name";
        private const string PARAM_TEMPLATE_NAME = "@" + NAME;
        private const string CREATED = "created";
        private const string PARAM_CREATED = "@" + CREATED;
        private const string MODIFIED = "modified";
        private const string PARAM_MODIFIED = "@" + MODIFIED;
        private const string MODIFIED_BY = "modifiedBy";
        private const string PARAM_TEMPLATE_MODIFIED_BY = "@" + MODIFIED_BY;
        private const string IS_DIRECTORY = "isDirectory";
        private const string PARAM_IS_DIRECTORY = "@" + IS_DIRECTORY;
        private const string HAS_LOCAL_REFS = "hasLocalRefs";
        private const string PARAM_HAS_LOCAL_REFS = "@" + HAS_LOCAL_REFS;

        // TemplateDocletPod
        private const string FULL_TEMPLATE_POD_ID = TEMPLATE_POD_TABLE + "." + ID;
        /// <summary>
        /// The names are qualified by table because GetDocletPods joins TemplatePod, Pod and Rdlxs
        /// in one FROM list. In that join an unqualified column such as name or Id could refer to
        /// more than one table.
        /// </summary>
        private const string PARAM_TEMPLATE_POD_ID = "@TemplatePodId";
        private const string FULL_TEMPLATE_POD_TEMPLATE_ID = TEMPLATE_POD_TABLE + "." + TEMPLATE_PERM_ID;
        private const string PARAM_TEMPLATE_POD_TEMPLATE_ID = "@TemplatePodTemplateId";
        private const string FULL_TEMPLATE_POD_GUID = TEMPLATE_POD_TABLE + ".Guid";
        private const string PARAM_TEMPLATE_POD_GUID = "@TemplatePodGuid";

        // Datasources
        private const string DATASOURCE_NAME = "name";
        private const string PARAM_DATASOURCE_NAME = "@" + DATASOURCE_NAME;
        private const string DATASOURCE_CONNECTION_STRING = "connectionString";
        private const string PARAM_DATASOURCE_CONNECTION_STRING = "@" + DATASOURCE_CONNECTION_STRING;
        private const string DATASOURCE_REFERENCE = "reference";
        private const string PARAM_DATASOURCE_REFERENCE = "@" + DATASOURCE_REFERENCE;
        private const string DATASOURCE_TEMPLATE_PARENT = "templateParent";
        private const string PARAM_DATASOURCE_TEMPLATE_PARENT = "@" + DATASOURCE_TEMPLATE_PARENT;
        private const string DATASOURCE_TYPE = "type";
        private const string PARAM_DATASOURCE_TYPE = "@" + DATASOURCE_TYPE;
        private const string DATASOURCE_CLASS = "className";
        private const string PARAM_DATASOURCE_CLASS = "@" + DATASOURCE_CLASS;
        private const string DATASOURCE_SCHEMA_URI = "SchemaUri";
        private const string PARAM_DATASOURCE_SCHEMA_URI = "@" + DATASOURCE_SCHEMA_URI;
        private const string DATASOURCE_USERNAME = "Username";
        private const string PARAM_DATASOURCE_USERNAME = "@" + DATASOURCE_USERNAME;
        private const string DATASOURCE_PASSWORD = "Password";
        private const string PARAM_DATASOURCE_PASSWORD = "@" + DATASOURCE_PASSWORD;
        private const string DATASOURCE_DOMAIN = "Domain";
        private const string PARAM_DATASOURCE_DOMAIN = "@" + DATASOURCE_DOMAIN;
        private const string DATASOURCE_ODATA_VERSION = "ODataVersion";
        private const string PARAM_DATASOURCE_ODATA_VERSION = "@" + DATASOURCE_ODATA_VERSION;
        private const string DATASOURCE_ODATA_PROTOCOL = "ODataProtocol";
        private const string PARAM_DATASOURCE_ODATA_PROTOCOL = "@" + DATASOURCE_ODATA_PROTOCOL;
        private const string DATASOURCE_SALESFORCE_TOKEN = "salesforceToken";
        private const string PARAM_DATASOURCE_SALESFORCE_TOKEN = "@" + DATASOURCE_SALESFORCE_TOKEN;

        // Variables
        private const string VARIABLE_NAME = "name";
        private const string PARAM_VARIABLE_NAME = "@" + VARIABLE_NAME;
        private const string VARIABLE_TYPE = "type";
        private const string PARAM_VARIABLE_TYPE = "@" + VARIABLE_TYPE;
        private const string VARIABLE_VALUE = "value";
        private const string PARAM_VARIABLE_VALUE = "@" + VARIABLE_VALUE;
        private const string VARIABLE_TEMPLATE_PARENT = "templateParent";
        private const string PARAM_VARIABLE_TEMPLATE_PARENT = "@" + VARIABLE_TEMPLATE_PARENT;
        private const string VARIABLE_REQUIRED = "required";
        private const string PARAM_VARIABLE_REQUIRED = "@" + VARIABLE_REQUIRED;
        private const string VARIABLE_DESCRIPTION = "description";
        private const string PARAM_VARIABLE_DESCRIPTION = "@" + VARIABLE_DESCRIPTION;

        // Doclets
        private const string FULL_DOCLET_GUID = DOCLET_TABLE + ".guid";
        private const string FULL_DOCLET_PARENT = DOCLET_TABLE + ".parent";
        private const string FULL_DOCLET_NAME = DOCLET_TABLE + ".name";

        // Pods/Rdlxs
        private const string FULL_POD_FILE_ID = POD_FILE_TABLE + ".Id";
        private const string FULL_POD_FILE_NAME = POD_FILE_TABLE + ".name";
        private const string FULL_POD_FILE_PATH = POD_FILE_TABLE + ".path";
        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        private TemplateMgr() : base() { }

        /// <summary>
        /// Inserts a new template record in the database.
        /// </summary>
        /// <param name="template">the <see cref="CreateTemplate"/> to create</param>
        /// <param name="purify">if true, use <see cref="Template.Purify"/> to hide properties the caller should not see or modify</param>
        /// <returns>the <see cref="obviLor.Models.Template"/> created</returns>
        public async Task<CreateTemplateResult> createTemplate(CreateTemplate template, bool purify = true)
        {

            /**
             * Check to see if there already exists a template in the same location with
             * the same name. If so, mark this new template with Replace flag set to true,
             * return the existing template.  So far as we know there is no way for SQL 
             * Server to fetch a record and insert a new one if it does not exist in one 
             * transactional statement; so we have to work around there per the below.
             */
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                // The lookup, the insert, the wrapped-row insert and the inherited-permission
                // write all run on this one connection. It is passed down to
                // getTemplateFolderByPath and updateTemplatePermissions for that reason.
                conn.Open();

                SqlCommand cmd = conn.CreateCommand();
                // Path and name together identify an entry. A match means something already sits
                // at this location, whether a file or a folder, because isDirectory is not part of
                // the filter.
                cmd.CommandText = "SELECT TOP(1) * "
                        + $"FROM {TEMPLATES_TABLE} "
                        + $"WHERE {PATH}={PARAM_TEMPLATE_PATH}"
                        + $" AND {NAME}={PARAM_TEMPLATE_NAME}";
                cmd.Parameters.Add(PARAM_TEMPLATE_PATH, SqlDbType.NVarChar);
                cmd.Parameters[PARAM_TEMPLATE_PATH].Value = template.Path;
                cmd.Parameters.Add(PARAM_TEMPLATE_NAME, SqlDbType.NVarChar);
                cmd.Parameters[PARAM_TEMPLATE_NAME].Value = template.Name;

                // The reader must be closed before the same connection can run the insert below,
                // which is why both branches close it.
                SqlDataReader rdr = await cmd.ExecuteReaderAsync();
                if (rdr.HasRows)
                {
                    await rdr.ReadAsync();
                    // The existing row is returned as read. Replace is set so the caller can tell
                    // it apart from a new entry. Unlike the newly created result further down, it
                    // is not purified and gets no permissions.
                    CreateTemplateResult existing = new CreateTemplateResult(readTemplate(rdr));
                    existing.Replace = true;
                    rdr.Close();
                    return existing;
                }
                rdr.Close();


                /**
                 * No existing template; create a new one
                 */
                cmd = conn.CreateCommand();
                // One batch inserts the row and then selects it back by SCOPE_IDENTITY. That
                // function yields the identity produced by this insert in this scope, so the
                // reader holds the freshly created row with its database-assigned Id.
                cmd.CommandText = $"INSERT INTO {TEMPLATES_TABLE} "
                        + $"({PATH},{NAME},{CREATED},{MODIFIED},{OWNER_ID},{MODIFIED_BY},{IS_DIRECTORY},{HAS_LOCAL_REFS})"
                        + "VALUES"
                        + $"({PARAM_TEMPLATE_PATH},{PARAM_TEMPLATE_NAME},{PARAM_CREATED},{PARAM_MODIFIED},{PARAM_TEMPLATE_OWNER_ID},{PARAM_TEMPLATE_MODIFIED_BY},{PARAM_IS_DIRECTORY},{PARAM_HAS_LOCAL_REFS});"
                        + $"SELECT * FROM {TEMPLATES_TABLE} WHERE {TEMPLATE_ID} = SCOPE_IDENTITY();";

                // The owner and the last modifier both come from the current request's user, so
                // this line needs an HTTP request context with a user. A null name is stored as
                // NULL in both columns.
                string userName = HttpContext.Current.User.Identity.Name;
                cmd.Parameters.Add(PARAM_TEMPLATE_PATH, SqlDbType.NVarChar);
                cmd.Parameters[PARAM_TEMPLATE_PATH].Value = template.Path;
                cmd.Parameters.Add(PARAM_TEMPLATE_NAME, SqlDbType.NVarChar);
                cmd.Parameters[PARAM_TEMPLATE_NAME].Value = template.Name;
                cmd.Parameters.Add(PARAM_CREATED, SqlDbType.DateTime);
                // Created and modified are set from the local clock. The clock is read twice, so
                // the two values are not guaranteed to be identical.
                cmd.Parameters[PARAM_CREATED].Value = DateTime.Now;
                cmd.Parameters.Add(PARAM_MODIFIED, SqlDbType.DateTime);
                cmd.Parameters[PARAM_MODIFIED].Value = DateTime.Now;
                cmd.Parameters.Add(PARAM_IS_DIRECTORY, SqlDbType.Bit);
                cmd.Parameters[PARAM_IS_DIRECTORY].Value = template.IsDirectory;
                // Every new entry starts with hasLocalRefs false. processTemplate later stores the
                // value derived from the template file.
                SetParam(cmd,PARAM_HAS_LOCAL_REFS, SqlDbType.Bit, false);
                cmd.Parameters.Add(PARAM_TEMPLATE_OWNER_ID, SqlDbType.NVarChar);
                if (userName != null)
                {
                    cmd.Parameters[PARAM_TEMPLATE_OWNER_ID].Value = userName;
                }
                else
                {
                    cmd.Parameters[PARAM_TEMPLATE_OWNER_ID].Value = DBNull.Value;
                }
                cmd.Parameters.Add(PARAM_TEMPLATE_MODIFIED_BY, SqlDbType.NVarChar);
                if (userName != null)
                {
                    cmd.Parameters[PARAM_TEMPLATE_MODIFIED_BY].Value = userName;
                }
                else
                {
                    cmd.Parameters[PARAM_TEMPLATE_MODIFIED_BY].Value = DBNull.Value;
                }

                // The lock is held only while ExecuteReader runs, which covers the insert and the
                // read-back of the id it made. The reader is consumed after the lock is released.
                lock (Instance)
                {
                    rdr = cmd.ExecuteReader();
                }

                // Read moves onto the single row produced by the SELECT in the batch. If the batch
                // produced no row, null is returned.
                rdr.Read();
                if (!rdr.HasRows)
                {
                    return null;
                }
                CreateTemplateResult created = new CreateTemplateResult(readTemplate(rdr));
                rdr.Close();

                if (purify) {
                    created.Purify();
                }

                // Create related template wrapped permission row
                cmd.CommandText = $"INSERT INTO {TEMPLATES_WRAPPED_PERMISSIONS_TABLE} " +
                    $"({TEMPLATE_PERM_ID})" +
                    "VALUES" +
                    $"({PARAM_TEMPLATE_PERM_ID});";
                // The command object is reused, so the insert parameters added above stay in its
                // collection and go unused by this statement. Every template gets its wrapped
                // permission row here, because updateTemplatePermissions only ever updates that
                // row.
                cmd.Parameters.Add(PARAM_TEMPLATE_PERM_ID, SqlDbType.Int);
                cmd.Parameters[PARAM_TEMPLATE_PERM_ID].Value = created.Id;
                cmd.ExecuteNonQuery();

                // Fetch new permissions -- pulling any from the parent directory
                Template parentTemplate = getTemplateFolderByPath(created.Path, conn);
                // For an entry at "reports/sales/", the parent folder is the row with path
                // "reports/" and name "sales". An entry at the root has an empty path, so there is
                // no parent and this lookup returns null.
                if (parentTemplate != null)
                {
                    // The request copies the parent's privacy and grants.
                    // updateTemplatePermissions writes them and, when the request is not separate,
                    // replaces them again from the parent folder. That is why created takes its
                    // grants from the request after the call, not from the parent directly.
                    WrappedPermission permissionUpdate = new WrappedPermission
                    {
                        Id = created.Id.ToString(),
                        isPrivate = parentTemplate.isPrivate,
                        Permissions = parentTemplate.Permissions
                    };

                    updateTemplatePermissions(permissionUpdate, created, conn);
                    created.Permissions = permissionUpdate.Permissions;
                } 
                else
                {
                    // Root-level entries are returned with an empty grant list. Their wrapped row
                    // keeps whatever defaults the table assigns to isPrivate and isSeparate.
                    created.Permissions = new Permissions[0];
                }
                conn.Close();
                return created;
            }
        }

        /// <summary>
        /// Updates an existing template's properties.
        /// </summary>
        /// <param name="template">the changed template to update</param>
        public Template updateTemplate(Template template)
        {
            // Only path, name and modified change. The owner and modifiedBy stay as stored.
            // Entries under a renamed folder keep their old path unless moveTemplateFolderEntries
            // is also called.
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();

                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = $"UPDATE {TEMPLATES_TABLE} SET {PATH}={PARAM_TEMPLATE_PATH}, {NAME}={PARAM_TEMPLATE_NAME}, {MODIFIED}={PARAM_MODIFIED} WHERE {TEMPLATE_ID}={PARAM_TEMPLATE_ID};";
                cmd.Parameters.Add(PARAM_TEMPLATE_PATH, SqlDbType.NVarChar);
                cmd.Parameters[PARAM_TEMPLATE_PATH].Value = template.Path;
                cmd.Parameters.Add(PARAM_TEMPLATE_NAME, SqlDbType.NVarChar);
                cmd.Parameters[PARAM_TEMPLATE_NAME].Value = template.Name;
                cmd.Parameters.Add(PARAM_MODIFIED, SqlDbType.DateTime);
                // The new timestamp is also written to the passed object, so the returned template
                // matches the stored row.
                template.Modified = DateTime.Now;
                cmd.Parameters[PARAM_MODIFIED].Value = template.Modified;
                cmd.Parameters.Add(PARAM_TEMPLATE_ID, SqlDbType.Int);
                cmd.Parameters[PARAM_TEMPLATE_ID].Value = template.Id;
                cmd.ExecuteNonQuery();
                conn.Close();
            }
            return template;
        }

        /// <summary>
        /// Gives the entries under a renamed or moved folder their new path: every row whose path
        /// begins with the folder's old path and name takes the new prefix in its place.
        /// </summary>
        public void moveTemplateFolderEntries(string oldPrefix, string newPrefix)
        {
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                // SUBSTRING is 1-based. With oldPrefix "a/old/" and newPrefix "a/new/", the path
                // "a/old/x/" matches because its first 6 characters equal the prefix. It becomes
                // "a/new/" followed by the text from position 7 on, giving "a/new/x/". The renamed
                // folder's own row has path "a/" and is left alone.
                cmd.CommandText = $"UPDATE {TEMPLATES_TABLE} SET {PATH}=CONCAT(@NewPrefix, SUBSTRING({PATH}, LEN(@OldPrefix) + 1, LEN({PATH}))) WHERE SUBSTRING({PATH}, 1, LEN(@OldPrefix))=@OldPrefix;";
                SetParam(cmd, "@NewPrefix", SqlDbType.NVarChar, newPrefix);
                SetParam(cmd, "@OldPrefix", SqlDbType.NVarChar, oldPrefix);
                cmd.ExecuteNonQuery();
                conn.Close();
            }
        }

        ///<summary>
        ///Updates MODIFIED & MODIFIED_BY database fields for the template with the given ID
        ///</summary>
        ///<param name="id">The ID of the template to update</param>
        public async Task MarkAsModified(int id)
        {
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();

                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = $"UPDATE TOP(1) {TEMPLATES_TABLE} " +
                    $"SET {MODIFIED}={PARAM_MODIFIED}, {MODIFIED_BY}={PARAM_TEMPLATE_MODIFIED_BY} " +
                    $"WHERE {TEMPLATE_ID}={PARAM_TEMPLATE_ID}";
                // ContextUsername comes from the base class. TOP(1) limits the update to at most
                // one row, and an id with no row changes nothing.
                SetParam(cmd, PARAM_MODIFIED, SqlDbType.DateTime, DateTime.Now);
                SetParam(cmd, PARAM_TEMPLATE_MODIFIED_BY, SqlDbType.NVarChar, ContextUsername);
                SetParam(cmd, PARAM_TEMPLATE_ID, SqlDbType.Int, id);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Stores whether a template refers to local data. processTemplate calls this with the
        /// combined result of its import and datasource checks.
        /// </summary>
        public async Task MarkHasLocalRefs(int id, bool hasLocalRefs)
        {
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();

                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = $"UPDATE TOP(1) {TEMPLATES_TABLE} " +
                    $"SET {HAS_LOCAL_REFS}={PARAM_HAS_LOCAL_REFS} " +
                    $"WHERE {TEMPLATE_ID}={PARAM_TEMPLATE_ID}";
                SetParam(cmd, PARAM_HAS_LOCAL_REFS, SqlDbType.Bit, hasLocalRefs);
                SetParam(cmd, PARAM_TEMPLATE_ID, SqlDbType.Int, id);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Answers whether a folder exists at a slash-separated path; the trailing slash is
        /// optional. An empty or null path counts as the root, which is taken to exist without a
        /// query.
        /// </summary>
        public bool PathExists(string path)
        {
            // Root folder will always exist
            if (string.IsNullOrEmpty(path))
                return true;

            // Strip off the trailing /, if there is one.
            string templatePath = path[path.Length - 1] == '/' ? path.Substring(0, path.Length - 1) : path;
            // With "reports/sales/", the trailing slash is dropped and lastSlash is 7, so the
            // parent path is "reports/" and the name is "sales". With "sales" there is no slash,
            // so the parent path is "" and the name is "sales". A file row with the same path and
            // name does not count, because isDirectory must be true.
            int lastSlash = templatePath.LastIndexOf('/');
            string parentPath = lastSlash >= 0 ? templatePath.Substring(0, lastSlash + 1) : "";
            string name = templatePath.Substring(lastSlash + 1);
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = $"SELECT TOP(1) * FROM {TEMPLATES_TABLE}"
                    + $" WHERE {PATH}={PARAM_TEMPLATE_PATH} AND {NAME}={PARAM_TEMPLATE_NAME}"
                    + $" AND {IS_DIRECTORY}={PARAM_IS_DIRECTORY}";
                SetParam(cmd, PARAM_TEMPLATE_PATH, SqlDbType.NVarChar, parentPath);
                SetParam(cmd, PARAM_TEMPLATE_NAME, SqlDbType.NVarChar, name);
                SetParam(cmd, PARAM_IS_DIRECTORY, SqlDbType.Bit, true);
                SqlDataReader rdr = cmd.ExecuteReader();
                bool exists = rdr.HasRows;
                rdr.Close();
                return exists;
            }
        }

        /// <summary>
        /// Fetches a collection of all templates from the database in the default order.
        /// </summary>
        /// <param name="path">for directories, the path to get templates for; null/""=root</param>
        /// <param name="deep">if true, fetch all other Template metadata other than Permissions</param>
        /// <param name="purify">if true, use <see cref="Template.Purify"/> to hide properties the caller should not see or modify</param>
        /// <returns>an <see cref="IEnumerable{Template}"/> containing all the templates</returns>
        public IEnumerable<Template> getTemplates(string path, bool deep, bool purify = true)
        {
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                // The overload below does the work; this wrapper only owns the connection.
                IEnumerable<Template> templates = getTemplates(path, deep, conn, purify);
                conn.Close();
                return templates;
            }
        }

        /// <summary>
        /// Runs on a connection owned by the caller and leaves it open. updateTemplateFolder uses
        /// this overload to list a folder's children within its own connection.
        /// </summary>
        public IEnumerable<Template> getTemplates(string path, bool deep, SqlConnection conn, bool purify = true)
        {
            if (path == null)
                path = "";
            SqlDataReader rdr;
            List<Template> templates = new List<Template>();
            #region retrieval
            SqlCommand cmd = conn.CreateCommand();
            // A non-empty path lists only that folder's direct entries. An empty or null path
            // applies no filter and returns every entry at every depth, not just root entries,
            // ordered by name alone.
            if (path.Length > 0)
            {
                cmd.CommandText = $"SELECT * FROM {TEMPLATES_TABLE} WHERE {PATH}={PARAM_TEMPLATE_PATH} ORDER BY {NAME};";
                cmd.Parameters.Add(PARAM_TEMPLATE_PATH, SqlDbType.NVarChar);
                cmd.Parameters[PARAM_TEMPLATE_PATH].Value = path;
            }
            else
            {
                cmd.CommandText = $"SELECT * FROM {TEMPLATES_TABLE} ORDER BY {NAME};";
            }

            rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                Template template = readTemplate(rdr);
                templates.Add(template);
            }
            rdr.Close();
            #endregion
            #region Deep Properties
            // Deep loading runs three more queries per template on the same connection once the
            // listing reader is closed. Purify is applied only inside this branch, so a shallow
            // listing comes back unpurified even when purify is true.
            if (deep)
            {
                foreach (Template template in templates)
                {
                    getDatasources(conn, template);
                    getVariables(conn, template);
                    GetDocletPods(conn, template);
                    if (purify) {
                        template.Purify();
                    }
                }
            }
            #endregion
            #region Populate Template Permissions
            // Permissions are attached whether or not deep is set, with at least two queries per
            // template.
            foreach (Template template in templates)
            {
                populateTemplatePermissions(template, conn);
            }
            #endregion
            return templates;

        }

        /// <summary>
        /// Fetches a collection of all templates from the database in the default order.  Supports paging.
        /// </summary>
        /// <param name="path">for directories, the path to get templates for; null/""=root</param>
        /// <param name="deep">if true, fetch all other Template metadata other than Permissions</param>
        /// <param name="pageSize">the size of each page of templates to fetch</param>
        /// <param name="startIndex">the index to start fetching the page at</param>
        /// <param name="purify">if true, use <see cref="Template.Purify"/> to hide properties the caller should not see or modify</param>
        /// <returns>a single <see cref="PagedResult{Template}"/> containing all the required information about the templates</returns>
        public PagedResult<Template> getTemplatesPaged(string path, bool deep, int pageSize, int startIndex, bool purify = true)
        {
            if (path == null)
                path = "";
            SqlDataReader rdr;
            #region Init
            PagedResult<Template> templates = new PagedResult<Template>();
            templates.PageSize = pageSize;
            List<Template> data = new List<Template>();
            templates.Data = data;
            // The connection is managed by hand here. The finally block disposes it even if a
            // query throws part way through.
            SqlConnection conn = new SqlConnection(connStr());
            try
            {
                conn.Open();
                #endregion
                #region Row count
                SqlCommand cmd = conn.CreateCommand();
                // Both bounds are put into the SQL text because they are integers. The window is
                // startIndex < RowNum < startIndex + pageSize + 1. ROW_NUMBER starts at 1, so
                // with startIndex 0 and pageSize 10 the query returns rows 1 to 10.
                int endIndex = startIndex + pageSize + 1;

                // Unlike getTemplates, an empty path here matches only entries whose path is
                // empty, in both the count and the page query. So paging the root returns root
                // entries, not every entry.
                cmd.CommandText = $"SELECT COUNT(*) AS Rows FROM {TEMPLATES_TABLE} WHERE {PATH}={PARAM_TEMPLATE_PATH}";
                cmd.Parameters.Add(PARAM_TEMPLATE_PATH, SqlDbType.NVarChar);
                cmd.Parameters[PARAM_TEMPLATE_PATH].Value = path;
                rdr = cmd.ExecuteReader();

                int totalRows = 0;
                while (rdr.Read())
                {
                    // COUNT(*) yields exactly one row, so the loop stores that single count.
                    totalRows = (int)rdr["Rows"];
                }
                templates.TotalNumItems = totalRows;
                // This uses integer division. startIndex 20 with pageSize 10 gives page 2, and
                // startIndex 25 also gives page 2. A pageSize of zero throws DivideByZeroException
                // at this line.
                templates.PageNum = startIndex / pageSize;

                rdr.Close();
                #endregion
                #region retrieval
                cmd = conn.CreateCommand();
                // Folders come first (isDirectory DESC), then entries by name, which differs from
                // the name-only order in getTemplates. With startIndex 20 and pageSize 10,
                // endIndex is 31 and the page holds RowNum 21 through 30.
                cmd.CommandText = $"SELECT * FROM " +
                        $"(SELECT ROW_NUMBER() OVER (ORDER BY {IS_DIRECTORY} DESC, {NAME}) AS RowNum, * " +
                        $"FROM {TEMPLATES_TABLE} " +
                        $"WHERE {PATH}={PARAM_TEMPLATE_PATH}) AS RowConstrainedResult " +
                        $"WHERE RowNum > {startIndex} AND RowNum < {endIndex} ORDER BY RowNum;";
                cmd.Parameters.Add(PARAM_TEMPLATE_PATH, SqlDbType.NVarChar);
                cmd.Parameters[PARAM_TEMPLATE_PATH].Value = path;
                rdr = cmd.ExecuteReader();

                while (rdr.Read())
                {
                    Template template = readTemplate(rdr);
                    data.Add(template);
                }
                rdr.Close();
                #endregion
                #region Deep Properties
                // As in getTemplates, purify takes effect only when deep is set, and permissions
                // are attached to every row on the page either way.
                if (deep)
                {
                    foreach (Template template in data)
                    {
                        getDatasources(conn, template);
                        getVariables(conn, template);
                        GetDocletPods(conn, template);
                        if (purify) {
                            template.Purify();
                        }
                    }
                }
                #endregion
                #region Populate Template Permissions
                foreach (Template template in data)
                {
                    populateTemplatePermissions(template, conn);
                }
                #endregion
                conn.Close();
            }
            finally
            {
                if (conn != null)
                    conn.Dispose();
            }
            return templates;
        }

        /// <summary>
        /// Fetches a template from the database with the provided ID.
        /// </summary>
        /// <param name="id">the ID of the template</param>
        /// <param name="deep">if true, fetch all other Template metadata other than Permissions</param>
        /// <param name="purify">if true, use <see cref="Template.Purify"/> to hide properties the caller should not see or modify</param>
        /// <returns>the <see cref="Template"/>, or null if none exists for the id</returns>
        public Template getTemplate(int id, bool deep, bool purify = false)
        {
            // Opens its own connection for the overload below. purify defaults to false here,
            // while createTemplate and the listing methods default to true.
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                Template template = getTemplate(id, deep, conn, purify);
                conn.Close();
                return template;
            }
        }

        /// <summary>
        /// Runs on a connection owned by the caller. updateTemplatePermissions uses this overload
        /// to load the target entry before writing its rules.
        /// </summary>
        public Template getTemplate(int id, bool deep, SqlConnection conn, bool purify = false)
        {
            SqlCommand cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT * FROM {TEMPLATES_TABLE} WHERE + {TEMPLATE_ID}={PARAM_TEMPLATE_ID};";
            cmd.Parameters.Add(PARAM_TEMPLATE_ID, SqlDbType.Int);
            cmd.Parameters[PARAM_TEMPLATE_ID].Value = id;
            SqlDataReader rdr = cmd.ExecuteReader();
            // An unknown id closes the reader and returns null.
            rdr.Read();
            if (!rdr.HasRows)
            {
                rdr.Close();
                return null;
            }
            Template template = readTemplate(rdr);
            rdr.Close();
            // Unlike the listing methods, purify applies whether or not deep is set. It runs
            // before permissions are attached, so the grant list is not touched by it.
            if (deep)
            {
                getDatasources(conn, template);
                getVariables(conn, template);
                GetDocletPods(conn, template);
            }
            if (purify) {
                template.Purify();
            }
            populateTemplatePermissions(template, conn);
            return template;
        }

        /// <summary>
        /// Fetches a Template object from the database, given a read data row positioned on the row.
        /// </summary>
        /// <param name="rdr">a <see cref="SqlDataReader"/> positioned on the row to be read</param>
        /// <returns>the resulting <see cref="Template"/></returns>
        private Template readTemplate(SqlDataReader rdr)
        {
            // Id, name, path, created, modified, isDirectory and hasLocalRefs are cast directly,
            // so a NULL in any of them throws InvalidCastException. Only ownerId and modifiedBy
            // may be NULL, in which case those properties keep their defaults.
            Template template = new Template
            {
                Id = (int)rdr[TEMPLATE_ID],
                Name = (string)rdr[NAME],
                Path = (string)rdr[PATH],
                Created = (DateTime)rdr[CREATED],
                Modified = (DateTime)rdr[MODIFIED],
                IsDirectory = (bool)rdr[IS_DIRECTORY],
                HasLocalRefs = (bool)rdr[HAS_LOCAL_REFS]
            };
            if (rdr[OWNER_ID] != null && rdr[OWNER_ID] != DBNull.Value)
            {
                template.OwnerId = (string)rdr[OWNER_ID];
            }
            if (rdr[MODIFIED_BY] != null && rdr[MODIFIED_BY] != DBNull.Value)
            {
                template.ModifiedBy = (string)rdr[MODIFIED_BY];
            }
            return template;
        }

        /// <summary>
        /// Loads the doclets a template uses. The template's TemplatePod rows give GUIDs, each GUID
        /// is matched to a Pod row, and that row's parent points to the Rdlxs row that supplies the
        /// file path and name. A GUID with no matching Pod or file row yields no entry, and the
        /// list replaces whatever the template held.
        /// </summary>
        private void GetDocletPods(SqlConnection conn, Template t)
        {
            string DOCLETNAME_ALIAS = "DocletName";
            string FILEPATH_ALIAS = "FilePath";
            string FILENAME_ALIAS = "FileName";
            SqlCommand cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT" +
                $"   {FULL_DOCLET_NAME} AS {DOCLETNAME_ALIAS}," +
                $"   {FULL_POD_FILE_PATH} AS {FILEPATH_ALIAS}," +
                $"   {FULL_POD_FILE_NAME} AS {FILENAME_ALIAS}" +
                $" FROM {TEMPLATE_POD_TABLE}, {DOCLET_TABLE}, {POD_FILE_TABLE}" +
                $" WHERE {FULL_TEMPLATE_POD_GUID}={FULL_DOCLET_GUID}" +
                $"   AND {FULL_DOCLET_PARENT}={FULL_POD_FILE_ID}" +
                $"   AND {FULL_TEMPLATE_POD_TEMPLATE_ID}={PARAM_TEMPLATE_POD_TEMPLATE_ID}";
            SetParam(cmd, PARAM_TEMPLATE_POD_TEMPLATE_ID, SqlDbType.Int, t.Id);
            SqlDataReader rdr = cmd.ExecuteReader();
            List<DocletPod> docletPods = new List<DocletPod>();
            while (rdr.Read())
            {
                docletPods.Add(new DocletPod()
                {
                    DocletName = (string)rdr[DOCLETNAME_ALIAS],
                    FilePath = (string)rdr[FILEPATH_ALIAS],
                    FileName = (string)rdr[FILENAME_ALIAS]
                });
            }
            rdr.Close();
            t.DocletPods = docletPods;
        }

        /// <summary>
        /// Rebuilds the template's datasource list from rows whose templateParent is the template's
        /// id, replacing any list the template already held.
        /// </summary>
        private void getDatasources(SqlConnection conn, Template t)
        {
            SqlCommand cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT * FROM {DATASOURCES_TABLE} WHERE + {DATASOURCE_TEMPLATE_PARENT}={PARAM_DATASOURCE_TEMPLATE_PARENT};";
            cmd.Parameters.Add(PARAM_DATASOURCE_TEMPLATE_PARENT, SqlDbType.Int);
            cmd.Parameters[PARAM_DATASOURCE_TEMPLATE_PARENT].Value = t.Id;

            SqlDataReader rdr = cmd.ExecuteReader();
            List<Datasource> datasources = new List<Datasource>();
            while (rdr.Read())
            {
                Datasource ds = new Datasource();
                ds.Name = (string)rdr[NAME];
                // The connection string is copied only for rows of type "sql"; for any other type
                // the column is ignored even when it holds a value. A NULL type fails this test,
                // but the direct cast to string a few lines down then throws.
                if (rdr[DATASOURCE_TYPE].Equals("sql"))
                {
                    if (rdr[DATASOURCE_CONNECTION_STRING] != null && rdr[DATASOURCE_CONNECTION_STRING] != DBNull.Value)
                    {
                        ds.ConnectionString = (string)rdr[DATASOURCE_CONNECTION_STRING];
                    }
                }
                if (rdr[DATASOURCE_REFERENCE] != null && rdr[DATASOURCE_REFERENCE] != DBNull.Value)
                {
                    ds.Uri = (string)rdr[DATASOURCE_REFERENCE];
                }
                ds.Type = (string)rdr[DATASOURCE_TYPE];
                // A NULL className becomes an empty string. Each of the other optional columns
                // leaves its property unset when NULL, and a NULL token is stored as null.
                ds.ClassName = (string)(rdr[DATASOURCE_CLASS] == DBNull.Value ? "" : rdr[DATASOURCE_CLASS]);
                if (rdr[DATASOURCE_SCHEMA_URI] != null && rdr[DATASOURCE_SCHEMA_URI] != DBNull.Value)
                {
                    ds.SchemaUri = (string)rdr[DATASOURCE_SCHEMA_URI];
                }
                if (rdr[DATASOURCE_USERNAME] != null && rdr[DATASOURCE_USERNAME] != DBNull.Value)
                {
                    ds.Username = (string)rdr[DATASOURCE_USERNAME];
                }
                if (rdr[DATASOURCE_PASSWORD] != null && rdr[DATASOURCE_PASSWORD] != DBNull.Value)
                {
                    ds.Password = (string)rdr[DATASOURCE_PASSWORD];
                }
                if (rdr[DATASOURCE_DOMAIN] != null && rdr[DATASOURCE_DOMAIN] != DBNull.Value)
                {
                    ds.Domain = (string)rdr[DATASOURCE_DOMAIN];
                }
                if (rdr[DATASOURCE_ODATA_VERSION] != null && rdr[DATASOURCE_ODATA_VERSION] != DBNull.Value)
                {
                    ds.ODataVersion = (string)rdr[DATASOURCE_ODATA_VERSION];
                }
                if (rdr[DATASOURCE_ODATA_PROTOCOL] != null && rdr[DATASOURCE_ODATA_PROTOCOL] != DBNull.Value)
                {
                    ds.ODataProtocol = (string)rdr[DATASOURCE_ODATA_PROTOCOL];
                }
                object result = rdr[DATASOURCE_SALESFORCE_TOKEN];
                ds.SalesforceToken = result == DBNull.Value ? null : (string)result;
                datasources.Add(ds);
            }
            rdr.Close();
            t.Datasources = datasources;
        }

        /// <summary>
        /// Rebuilds the template's variable list from its Variables rows, replacing any list the
        /// template already held.
        /// </summary>
        private void getVariables(SqlConnection conn, Template t)
        {
            SqlCommand cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT * FROM {VARIABLES_TABLE} WHERE + {VARIABLE_TEMPLATE_PARENT}={PARAM_VARIABLE_TEMPLATE_PARENT};";
            cmd.Parameters.Add(PARAM_VARIABLE_TEMPLATE_PARENT, SqlDbType.Int);
            cmd.Parameters[PARAM_VARIABLE_TEMPLATE_PARENT].Value = t.Id;
            SqlDataReader rdr = cmd.ExecuteReader();
            List<ReportVariable> variables = new List<ReportVariable>();
            while (rdr.Read())
            {
                ReportVariable variable = new ReportVariable();
                variable.Name = (string)rdr[NAME];
                // The type column is read as an int and mapped to the variable's type by
                // setTypeFromInt. addTemplateVariables stores the integer value of VarType in this
                // column.
                int type = (int)rdr[VARIABLE_TYPE];
                variable.setTypeFromInt(type);
                // value and required are cast directly and must not be NULL. addTemplateVariables
                // writes an empty string rather than NULL when there is no value. A NULL
                // description is returned as null.
                variable.Value = (string)rdr[VARIABLE_VALUE];
                variable.Required = (bool)rdr[VARIABLE_REQUIRED];
                variable.Description = rdr[VARIABLE_DESCRIPTION] == DBNull.Value ? null : (string)rdr[VARIABLE_DESCRIPTION];
                variables.Add(variable);
            }
            rdr.Close();
            t.Variables = variables;
        }

        /// <summary>
        /// Deletes the specified directory if it is empty; else throws <see cref="InvalidOperationException"/>
        /// </summary>
        /// <param name="id">the ID of the directory</param>
        public async Task deleteDirectory(int id)
        {
            // An unknown id makes getTemplate return null, and the first use of t then throws
            // NullReferenceException before any row is deleted.
            Template t = getTemplate(id, false, false);
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();

                // Ensure directory is empty...
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = $"SELECT TOP(1) * FROM {TEMPLATES_TABLE} WHERE {PATH}={PARAM_TEMPLATE_PATH}";
                cmd.Parameters.Add(PARAM_TEMPLATE_PATH, SqlDbType.NVarChar);
                // Entries inside a folder carry the folder's path plus name plus a slash: folder
                // "sales" at "reports/" has its entries at "reports/sales/". Only direct entries
                // are checked, which is enough because a nested folder is itself a direct entry.
                cmd.Parameters[PARAM_TEMPLATE_PATH].Value = t.Path + t.Name + "/";
                SqlDataReader rdr = await cmd.ExecuteReaderAsync();
                bool empty = !rdr.HasRows;
                rdr.Close();
                if (!empty)
                    throw new InvalidOperationException("Could not delete directory: directory is not empty");

                // Delete the directory
                cmd = conn.CreateCommand();
                // The delete runs only after the emptiness check has passed. A non-empty folder
                // therefore throws with all of its rows still in place.
                cmd.CommandText = $"DELETE FROM {TEMPLATES_TABLE} WHERE {TEMPLATE_ID}={PARAM_TEMPLATE_ID};";
                cmd.Parameters.Add(PARAM_TEMPLATE_ID, SqlDbType.Int);
                cmd.Parameters[PARAM_TEMPLATE_ID].Value = id;
                await cmd.ExecuteNonQueryAsync();

                // Wipe templates wrapped permissions and template permissions
                cmd = conn.CreateCommand();
                // Both statements in this batch use the single TemplateId parameter. It is bound
                // as text and compared with the column's values.
                cmd.CommandText = $"DELETE FROM {TEMPLATES_WRAPPED_PERMISSIONS_TABLE} WHERE {TEMPLATE_PERM_ID}={PARAM_TEMPLATE_PERM_ID};";
                cmd.CommandText += $"DELETE FROM {TEMPLATES_PERMISSIONS_TABLE} WHERE {TEMPLATE_PERM_ID}={PARAM_TEMPLATE_PERM_ID};";
                cmd.Parameters.Add(PARAM_TEMPLATE_PERM_ID, SqlDbType.NVarChar);
                cmd.Parameters[PARAM_TEMPLATE_PERM_ID].Value = id;
                cmd.ExecuteNonQuery();
                conn.Close();
            }
        }


        /// Deletes the specified template
        /// 
        /// <param name="id">id of the template to delete</param>
        public void deleteTemplate(int id)
        {
            using (SqlConnection conn = new SqlConnection(connStr()))
            {

                conn.Open();
                SqlCommand cmd = conn.CreateCommand();

                // The template row is deleted first. Its datasource, variable and pod rows are not
                // removed by this method.
                cmd.CommandText = $"DELETE FROM {TEMPLATES_TABLE} WHERE {TEMPLATE_ID}={PARAM_TEMPLATE_ID};";
                cmd.Parameters.Add(PARAM_TEMPLATE_ID, SqlDbType.Int);
                cmd.Parameters[PARAM_TEMPLATE_ID].Value = id;
                cmd.ExecuteNonQuery();


                cmd = conn.CreateCommand();
                // Permission rows are kept while any RunReport row still refers to this template
                // id. They are removed only when the count is zero.
                cmd.CommandText = $"SELECT COUNT(*) AS Rows FROM {RUN_REPORT_TABLE} WHERE {RUN_REPORT_TEMPLATE_ID}={PARAM_RUN_REPORT_TEMPLATE_ID};";
                cmd.Parameters.Add(PARAM_RUN_REPORT_TEMPLATE_ID, SqlDbType.NVarChar);
                cmd.Parameters[PARAM_RUN_REPORT_TEMPLATE_ID].Value = id;
                SqlDataReader rdr = cmd.ExecuteReader();
                bool wipePermissions = false;
                if (rdr.Read())
                {
                    wipePermissions = (int)rdr["Rows"] == 0;
                }
                rdr.Close();
                if (wipePermissions)
                {

                    // Wipe templates wrapped permissions and template permissions
                    cmd = conn.CreateCommand();
                    cmd.CommandText = $"DELETE FROM {TEMPLATES_WRAPPED_PERMISSIONS_TABLE} WHERE {TEMPLATE_PERM_ID}={PARAM_TEMPLATE_PERM_ID};";
                    cmd.CommandText += $"DELETE FROM {TEMPLATES_PERMISSIONS_TABLE} WHERE {TEMPLATE_PERM_ID}={PARAM_TEMPLATE_PERM_ID};";
                    cmd.Parameters.Add(PARAM_TEMPLATE_PERM_ID, SqlDbType.NVarChar);
                    cmd.Parameters[PARAM_TEMPLATE_PERM_ID].Value = id;
                    cmd.ExecuteNonQuery();

                }
                conn.Close();
            }
        }

        /// <summary>
        /// Deletes ALL templates in the database.
        /// </summary>
        public void deleteAllTemplates()
        {
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                // Only the Templates table is emptied. Datasource, variable, pod and permission
                // rows stay in their tables.
                cmd.CommandText = $"DELETE FROM {TEMPLATES_TABLE};";
                cmd.ExecuteNonQuery();
                conn.Close();
            }
        }

        /// <summary>
        /// Wipes all Datasource, Doclet, and Variable rows from the DB for the provided Template.  Used just before recreating all that information for a new or modified template.
        /// </summary>
        /// <param name="templateId">The <see cref="Template.Id"/> of the template;</param>
        public async Task ClearTemplateMetadata(int templateId)
        {
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();

                // One command and one parameter serve all three deletes. Only the text changes
                // between runs, so the id is bound once.
                cmd.Parameters.Add(PARAM_TEMPLATE_ID, SqlDbType.Int);
                cmd.Parameters[PARAM_TEMPLATE_ID].Value = templateId;

                cmd.CommandText = $"DELETE FROM {DATASOURCES_TABLE} WHERE {DATASOURCE_TEMPLATE_PARENT}={PARAM_TEMPLATE_ID}";
                await cmd.ExecuteNonQueryAsync();
                cmd.CommandText = $"DELETE FROM {VARIABLES_TABLE} WHERE {VARIABLE_TEMPLATE_PARENT}={PARAM_TEMPLATE_ID}";
                await cmd.ExecuteNonQueryAsync();
                cmd.CommandText = $"DELETE FROM {TEMPLATE_POD_TABLE} WHERE {FULL_TEMPLATE_POD_TEMPLATE_ID}={PARAM_TEMPLATE_ID}";
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Derives a template's metadata from its uploaded file and stores it. The finally block
        /// clears the processing mark for this id whether the work succeeds or throws.
        /// </summary>
        public async Task processTemplate(int id)
        {
            try
            {
                // The template is loaded shallow and unpurified, only for its path and name. Those
                // locate the file under the upload folder through MapPath, which needs a live HTTP
                // request context, and an unknown id throws here.
                Template t = getTemplate(id, false, false);
                string templateFileName = HttpContext.Current.Server.MapPath(AppUtil.composeFilePath(AppConstants.TemplateUploadDir, t.Path, t.Name));
                FileInfo fi = new FileInfo(templateFileName);
                using (FileStream templateFile = fi.Open(FileMode.Open))
                {
                    // The metrics are read from the file once. Their tags, datasource
                    // descriptions, pod GUIDs and auto-tag data drive every later step.
                    TemplateMetrics metrics = net.windward.api.csharp.Report.GetMetrics(templateFile);
                    bool hasLocalImports = HasLocalImports(metrics.Tags);
                    bool hasLocalDS = HasLocalDS(metrics.TemplateDatasources);
                    // hasLocalRefs is stored true when either check reports a local reference.
                    await MarkHasLocalRefs(id, hasLocalImports || hasLocalDS);
                    List<string> podGuids = metrics.PodGuids;
                    // Pod rows are inserted without removing earlier ones. Processing the same
                    // template again adds more rows unless ClearTemplateMetadata has run before.
                    addPodGuids(id, podGuids);
                    if (metrics.AutoTagData != null)
                    {
                        bool updateProfile = false;
                        // Profiles are built from the auto-tag data. The callback hands each
                        // profile back unchanged.
                        DocGlobal docGlobal = DocumentDataBuffer.LoadProfiles(metrics.AutoTagData, t.Name, ref updateProfile,
                            delegate (string filename, DataSourceProfile profile, Exception ex, WindwardArrow.net.windward.arrow.interfaces.IDocumentInfo docinfo)
                            {
                                return profile;
                            },
                            null,
                            null);
                        TemplateVar[] templateVars = docGlobal.TemplateVars;
                        // Variables and datasources are written next. Each helper opens its own
                        // connection and inserts one row per item.
                        addTemplateVariables(id, templateVars);
                        addDatasources(id, docGlobal);
                    }
                }
            }
            finally
            {
                // the processing mark is cleared also when processing fails
                setTemplateProcessing(id, false);
            }
        }


        private bool HasLocalImports(IEnumerable<BaseTag[]> tags)
        {
            return false;
        }

        /// <summary>
        /// Reports whether any JSON or XML datasource points at local data. JSON entries take their
        /// location from the connectionString key and XML entries from the url key; other types are
        /// skipped. A location that is not an absolute URI, such as a bare file name, or that uses
        /// the file scheme counts as local, while an absolute http address does not. Each entry
        /// must carry a full-type key, or the dictionary indexer throws KeyNotFoundException.
        /// </summary>
        private bool HasLocalDS(IEnumerable<Dictionary<string, string>> datasources)
        {
            foreach (Dictionary<string, string> dsInfo in datasources)
            {
                string fullType = dsInfo["full-type"];

                string url = null;
                if (fullType == "JsonDataSourceInfo")
                    url = dsInfo[DATASOURCE_CONNECTION_STRING];
                if (fullType == "XmlDataSourceInfo")
                    url = dsInfo["url"];

                if (url == null)
                    continue;

                Uri uri;
                if (!Uri.TryCreate(url, UriKind.Absolute, out uri)
                    || uri.Scheme == Uri.UriSchemeFile)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Inserts one Datasources row for each profile that has datasource info. Null profiles and
        /// profiles without info are skipped.
        /// </summary>
        private void addDatasources(int templateId, DocGlobal dg)
        {
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();

                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText
                    = $"INSERT INTO {DATASOURCES_TABLE} ("
                    + $"{DATASOURCE_NAME},"
                    + $"{DATASOURCE_CONNECTION_STRING},"
                    + $"{DATASOURCE_TYPE},"
                    + $"{DATASOURCE_CLASS},"
                    + $"{DATASOURCE_TEMPLATE_PARENT},"
                    + $"{DATASOURCE_REFERENCE},"
                    + $"{DATASOURCE_SCHEMA_URI},"
                    + $"{DATASOURCE_USERNAME},"
                    + $"{DATASOURCE_PASSWORD},"
                    + $"{DATASOURCE_DOMAIN},"
                    + $"{DATASOURCE_ODATA_VERSION},"
                    + $"{DATASOURCE_ODATA_PROTOCOL},"
                    + $"{DATASOURCE_SALESFORCE_TOKEN}"
                    + ") VALUES ("
                    + $"{PARAM_DATASOURCE_NAME},"
                    + $"{PARAM_DATASOURCE_CONNECTION_STRING},"
                    + $"{PARAM_DATASOURCE_TYPE},"
                    + $"{PARAM_DATASOURCE_CLASS},"
                    + $"{PARAM_DATASOURCE_TEMPLATE_PARENT},"
                    + $"{PARAM_DATASOURCE_REFERENCE},"
                    + $"{PARAM_DATASOURCE_SCHEMA_URI},"
                    + $"{PARAM_DATASOURCE_USERNAME},"
                    + $"{PARAM_DATASOURCE_PASSWORD},"
                    + $"{PARAM_DATASOURCE_DOMAIN},"
                    + $"{PARAM_DATASOURCE_ODATA_VERSION},"
                    + $"{PARAM_DATASOURCE_ODATA_PROTOCOL},"
                    + $"{PARAM_DATASOURCE_SALESFORCE_TOKEN}"
                    + ");";
                // The parameters are declared once with their types. Each loop pass only assigns
                // new values and executes, so the SQL text and parameter set stay fixed.
                cmd.Parameters.Add(PARAM_DATASOURCE_TEMPLATE_PARENT, SqlDbType.Int);
                cmd.Parameters.Add(PARAM_DATASOURCE_NAME, SqlDbType.NVarChar);
                cmd.Parameters.Add(PARAM_DATASOURCE_TYPE, SqlDbType.NVarChar);
                cmd.Parameters.Add(PARAM_DATASOURCE_CONNECTION_STRING, SqlDbType.NVarChar);
                cmd.Parameters.Add(PARAM_DATASOURCE_CLASS, SqlDbType.NVarChar);
                cmd.Parameters.Add(PARAM_DATASOURCE_REFERENCE, SqlDbType.NVarChar);
                cmd.Parameters.Add(PARAM_DATASOURCE_SCHEMA_URI, SqlDbType.NVarChar);
                cmd.Parameters.Add(PARAM_DATASOURCE_USERNAME, SqlDbType.NVarChar);
                cmd.Parameters.Add(PARAM_DATASOURCE_PASSWORD, SqlDbType.NVarChar);
                cmd.Parameters.Add(PARAM_DATASOURCE_DOMAIN, SqlDbType.NVarChar);
                cmd.Parameters.Add(PARAM_DATASOURCE_ODATA_VERSION, SqlDbType.NVarChar);
                cmd.Parameters.Add(PARAM_DATASOURCE_ODATA_PROTOCOL, SqlDbType.NVarChar);
                cmd.Parameters.Add(PARAM_DATASOURCE_SALESFORCE_TOKEN, SqlDbType.NVarChar);
                DataSourceProfileCollection dss = dg.AllDataSources;
                foreach (DataSourceProfile ds in dss)
                {
                    IDataSourceInfo dsInfo = ds == null ? null : ds.DataSourceInfo;
                    if (dsInfo == null)
                        continue;
                    // ArrowUtils converts the profile's info into the same Datasource model that
                    // getDatasources reads back.
                    Datasource datasource = ArrowUtils.DSInfoToDatasource(ds.Name, dsInfo);
                    cmd.Parameters[PARAM_DATASOURCE_TEMPLATE_PARENT].Value = templateId;
                    // Each null property is sent as DBNull.Value so the column receives NULL. A
                    // parameter whose Value is null is treated by SqlClient as not supplied.
                    cmd.Parameters[PARAM_DATASOURCE_NAME].Value = (object)datasource.Name ?? DBNull.Value;
                    cmd.Parameters[PARAM_DATASOURCE_TYPE].Value = (object)datasource.Type ?? DBNull.Value;
                    cmd.Parameters[PARAM_DATASOURCE_CONNECTION_STRING].Value = (object)datasource.ConnectionString ?? DBNull.Value;
                    cmd.Parameters[PARAM_DATASOURCE_CLASS].Value = (object)datasource.ClassName ?? DBNull.Value;
                    cmd.Parameters[PARAM_DATASOURCE_REFERENCE].Value = (object)datasource.Uri ?? DBNull.Value;
                    cmd.Parameters[PARAM_DATASOURCE_SCHEMA_URI].Value = (object)datasource.SchemaUri ?? DBNull.Value;
                    cmd.Parameters[PARAM_DATASOURCE_USERNAME].Value = (object)datasource.Username ?? DBNull.Value;
                    cmd.Parameters[PARAM_DATASOURCE_PASSWORD].Value = (object)datasource.Password ?? DBNull.Value;
                    cmd.Parameters[PARAM_DATASOURCE_DOMAIN].Value = (object)datasource.Domain ?? DBNull.Value;
                    cmd.Parameters[PARAM_DATASOURCE_ODATA_VERSION].Value = (object)datasource.ODataVersion ?? DBNull.Value;
                    cmd.Parameters[PARAM_DATASOURCE_ODATA_PROTOCOL].Value = (object)datasource.ODataProtocol ?? DBNull.Value;
                    cmd.Parameters[PARAM_DATASOURCE_SALESFORCE_TOKEN].Value = (object)datasource.SalesforceToken ?? DBNull.Value;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Inserts one Variables row per template variable. A null array stores nothing.
        /// </summary>
        private void addTemplateVariables(int templateId, TemplateVar[] variables)
        {
            if (variables == null)
                return;
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = $"INSERT INTO {VARIABLES_TABLE} ({VARIABLE_NAME}, {VARIABLE_TYPE}, {VARIABLE_VALUE}, {VARIABLE_TEMPLATE_PARENT}, {VARIABLE_REQUIRED}, {VARIABLE_DESCRIPTION}) VALUES ({PARAM_VARIABLE_NAME}, {PARAM_VARIABLE_TYPE}, {PARAM_VARIABLE_VALUE}, {PARAM_VARIABLE_TEMPLATE_PARENT}, {PARAM_VARIABLE_REQUIRED}, {PARAM_VARIABLE_DESCRIPTION});";
                cmd.Parameters.Add(PARAM_VARIABLE_NAME, SqlDbType.NVarChar);
                cmd.Parameters.Add(PARAM_VARIABLE_TYPE, SqlDbType.NVarChar);
                cmd.Parameters.Add(PARAM_VARIABLE_VALUE, SqlDbType.NVarChar);
                cmd.Parameters.Add(PARAM_VARIABLE_TEMPLATE_PARENT, SqlDbType.Int);
                cmd.Parameters.Add(PARAM_VARIABLE_REQUIRED, SqlDbType.Bit);
                cmd.Parameters.Add(PARAM_VARIABLE_DESCRIPTION, SqlDbType.NVarChar);
                foreach (TemplateVar variable in variables)
                {
                    string variableName = variable.Name;
                    int variableType = (int)variable.VarType;
                    // Required goes to the bit parameter as 1 or 0.
                    int variableRequired = variable.Required ? 1 : 0;
                    IList<TemplateVariableValue> valuesList = variable.DefaultValues;
                    // Only the first default value is kept: defaults 5 and 7 store "5". An empty
                    // list stores "", and a null first entry gives null, which is stored as "" a
                    // few lines below.
                    string variableValue = valuesList.Count > 0 ? valuesList[0]?.Value.ToString() : "";
                    string variableDescription = variable.Description;
                    cmd.Parameters[PARAM_VARIABLE_NAME].Value = variableName;
                    cmd.Parameters[PARAM_VARIABLE_TYPE].Value = variableType;
                    cmd.Parameters[PARAM_VARIABLE_VALUE].Value = variableValue ?? "";
                    cmd.Parameters[PARAM_VARIABLE_TEMPLATE_PARENT].Value = templateId;
                    cmd.Parameters[PARAM_VARIABLE_REQUIRED].Value = variableRequired;
                    // A null description is stored as NULL.
                    cmd.Parameters[PARAM_VARIABLE_DESCRIPTION].Value = (object)variableDescription ?? DBNull.Value;
                    cmd.ExecuteNonQuery();
                }
                conn.Close();
            }
        }

        /// <summary>
        /// Inserts one TemplatePod row per GUID found in the template file, all on one prepared
        /// command.
        /// </summary>
        private void addPodGuids(int templateId, List<string> guids)
        {
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = $"INSERT INTO {TEMPLATE_POD_TABLE} ({FULL_TEMPLATE_POD_TEMPLATE_ID}, {FULL_TEMPLATE_POD_GUID}) VALUES ({PARAM_TEMPLATE_POD_TEMPLATE_ID}, {PARAM_TEMPLATE_POD_GUID});";
                cmd.Parameters.Add(PARAM_TEMPLATE_POD_TEMPLATE_ID, SqlDbType.Int);
                cmd.Parameters.Add(PARAM_TEMPLATE_POD_GUID, SqlDbType.NVarChar);
                foreach (string guid in guids)
                {
                    cmd.Parameters[PARAM_TEMPLATE_POD_TEMPLATE_ID].Value = templateId;
                    string guidParsed = guid;
                    int length = guidParsed.Length;
                    // A GUID that contains a dash is stored as given. One without a dash is cut to
                    // its last 32 characters, parsed with Guid.Parse and rewritten by ToString in
                    // lower-case dashed form. A value shorter than 32 characters makes Substring
                    // throw, and text that is not a GUID makes Guid.Parse throw.
                    if (guidParsed.IndexOf("-") < 0)
                    {
                        guidParsed = guidParsed.Substring(length - 32);
                        guidParsed = Guid.Parse(guidParsed).ToString();
                    }
                    cmd.Parameters[PARAM_TEMPLATE_POD_GUID].Value = guidParsed ?? "";
                    cmd.ExecuteNonQuery();
                }
                conn.Close();
            }
        }

        // Keeps track of which templates are being processed
        private static HashSet<int> processingTemplates = new HashSet<int>();

        /// <summary>
        /// Checks to see if a template is processed.  Used to ensure the same template is not generated twice while being processed.
        /// </summary>
        /// <param name="id">the ID of the template to check</param>
        /// <returns>true if the template is not being processed, false if it is</returns>
        public bool checkTemplate(int id)
        {
            // The static set is shared by every request in the process and lives only in memory,
            // so marks are lost when the process restarts. Both methods that touch the set lock on
            // the set itself.
            lock (processingTemplates)
            {
                if (processingTemplates.Contains(id))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Marks a template as processing or not processing.
        /// </summary>
        /// <param name="id">the ID of the template</param>
        /// <param name="isProcessing">true if processing, false if not</param>
        public void setTemplateProcessing(int id, bool isProcessing)
        {
            lock (processingTemplates)
            {
                if (isProcessing)
                {
                    processingTemplates.Add(id);
                }
                else
                {
                    // Clearing an id that is not marked does nothing.
                    if (processingTemplates.Contains(id))
                    {
                        processingTemplates.Remove(id);
                    }
                }
            }
        }

        /// <summary>
        /// Returns all distinct paths of templates in the database.
        /// </summary>
        /// <returns>List of distinct template paths</returns>
        public IEnumerable<string> getTemplatePaths()
        {
            // The set drops repeated paths, so each folder path appears once however many entries
            // it holds. Root entries contribute the empty path.
            ISet<string> paths = new HashSet<string>();

            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = $"SELECT {PATH} FROM {TEMPLATES_TABLE} ORDER BY {PATH};";
                SqlDataReader rdr = cmd.ExecuteReader();
                while(rdr.Read())
                {
                    string path = (string)rdr[PATH];
                    paths.Add(path);
                }
                rdr.Close();
                conn.Close();
            }
            return paths;
        }

        /// <summary>
        /// Updates template's new permissions in the DB
        /// </summary>
        /// <param name="permissionUpdate">The new template's permissions object</param>
        public void updateTemplatePermissions (WrappedPermission permissionUpdate) {
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                // The id arrives as text, so a non-numeric id throws FormatException. An unknown
                // id leaves template null, and the IsDirectory check below then throws.
                Template template = getTemplate(int.Parse(permissionUpdate.Id), false, conn);
                // Folders take the recursive route so that their non-separate children follow the
                // new rules.
                if (template.IsDirectory)
                {
                    updateTemplateFolder(permissionUpdate, template, conn);
                }
                else
                {
                    updateTemplatePermissions(permissionUpdate, template, conn);
                }

                // After writing, each group on the request is filled in for the caller.
                // populateAdGroup is used when UseAD is set, and any exception it throws is
                // swallowed, leaving the group as sent; otherwise populateGroup reads the group on
                // this connection.
                bool useAd = ConfigManager.Instance.UseAD;
                foreach (Permissions permission in permissionUpdate.Permissions) {
                    if (permission.Group != null) {
                        if (useAd) {
                            try {
                                GroupMgr.Instance.populateAdGroup(permission.Group);
                            } catch {}
                        } else {
                            GroupMgr.Instance.populateGroup(permission.Group, conn);
                        }
                    }
                }
                conn.Close();
            }

        }

        /// <summary>
        /// Recursively update the permissions of a directory and all non-separate children.
        /// </summary>
        /// <param name="permissionUpdate">parental ruling</param>
        /// <param name="template">directory</param>
        /// <param name="conn">SQL connection</param>
        public void updateTemplateFolder(WrappedPermission permissionUpdate, Template template, SqlConnection conn) {
            // update the folder's permissions (already determined whether to use ruling)
            updateTemplatePermissions (permissionUpdate, template, conn);

            // fetch all children
            IEnumerable<Template> children = getTemplates(template.Path + template.Name + "/", false, conn, true);

            // make new rulings for non-separate children and update
            foreach (Template child in children) {
                // The folder is written before its children are listed. When a child's request is
                // not separate, updateTemplatePermissions re-reads the parent folder and finds the
                // rules just stored. Children marked isSeparate keep their own rules, and the
                // descent stops at them.
                if (!child.isSeparate) {
                    // make new regime of permissions
                    WrappedPermission newRuling = new WrappedPermission(permissionUpdate);
                    // Each child gets its own copy of the request, marked not separate and
                    // carrying the child's id. updateTemplatePermissions then reassigns fields on
                    // the copy, not on the folder's request.
                    newRuling.isSeparate = false;
                    newRuling.Id = child.Id.ToString();

                    // update children
                    if (child.IsDirectory) {
                        // Subfolders recurse, so the change reaches every depth below the folder
                        // until a separate entry is met.
                        updateTemplateFolder(newRuling, child, conn);
                    } else {
                        updateTemplatePermissions(newRuling, child, conn);
                    }
                }
            }
        }

        /// <summary>
        /// Updates a template's persmissions with the provided permission object.
        /// </summary>
        /// <param name="permissionUpdate">the <see cref="WrappedPermission"/> object holding the new private and permissions information</param>
        /// <param name="template">the template to update</param>
        /// <param name="conn">SQL connection</param>
        public void updateTemplatePermissions(WrappedPermission permissionUpdate, Template template, SqlConnection conn) {

            // A request that is not separate ignores its own rules and takes the parent folder's
            // privacy and grants. An entry at the root has no parent folder, so it becomes public
            // with no grants. The request object itself is overwritten, which is how
            // createTemplate reads back the grants that were stored.
            if (!permissionUpdate.isSeparate) {
                Template parentTemplate = getTemplateFolderByPath(template.Path, conn);
                if (parentTemplate != null) {
                    permissionUpdate.Permissions = parentTemplate.Permissions;
                    permissionUpdate.isPrivate = parentTemplate.isPrivate;
                } else {
                    permissionUpdate.Permissions = new Permissions[0];
                    permissionUpdate.isPrivate = false;
                }
            }

            SqlCommand cmd = conn.CreateCommand();

            // Wipe all existing permissions
            int i = 0;
            // All writes go into one batch on one command: delete the old grants, update the
            // wrapped row's flags, then one insert per grant. The wrapped row must already exist,
            // because it is updated here and never inserted.
            cmd.CommandText = $"DELETE FROM {TEMPLATES_PERMISSIONS_TABLE} WHERE {TEMPLATE_PERM_ID} = {PARAM_TEMPLATE_PERM_ID}; ";
            cmd.Parameters.Add(PARAM_TEMPLATE_PERM_ID, SqlDbType.Int);
            // Id is a string bound to an Int parameter, so it must hold a number.
            cmd.Parameters[PARAM_TEMPLATE_PERM_ID].Value = permissionUpdate.Id;
            cmd.CommandText += $"UPDATE {TEMPLATES_WRAPPED_PERMISSIONS_TABLE} SET {IS_PRIVATE} = {PARAM_IS_PRIVATE}, {IS_SEPARATE} = {PARAM_IS_SEPARATE} WHERE {TEMPLATE_PERM_ID} = {PARAM_TEMPLATE_PERM_ID};";
            cmd.Parameters.Add(PARAM_IS_PRIVATE, SqlDbType.Bit);
            cmd.Parameters[PARAM_IS_PRIVATE].Value = permissionUpdate.isPrivate;
            cmd.Parameters.Add(PARAM_IS_SEPARATE, SqlDbType.Bit);
            cmd.Parameters[PARAM_IS_SEPARATE].Value = permissionUpdate.isSeparate;

            // Only if private, add permissions
            if (permissionUpdate.isPrivate) {
                foreach (Permissions permission in permissionUpdate.Permissions) {
                    // A grant with a group is stored under GroupId with the group's id. Otherwise
                    // it is stored under UserId with the user's id, so User must be set whenever
                    // Group is null.
                    string owner = permission.Group == null ? USER_ID : GROUP_ID;
                    string ownerParam = $"@{owner}";
                    string ownerId = permission.Group == null ? permission.User.Id : permission.Group.Id;
                    cmd.CommandText += $"INSERT INTO {TEMPLATES_PERMISSIONS_TABLE} " +
                        $"({TEMPLATE_PERM_ID},{owner},{READ},{WRITE},{RUN},{SCHEDULE},{READ_GEN_REPORT})" +
                        " VALUES " +
                        $"({PARAM_TEMPLATE_PERM_ID + i},{ownerParam + i},{PARAM_READ + i},{PARAM_WRITE + i},{PARAM_RUN + i},{PARAM_SCHEDULE + i},{PARAM_READ_GEN_REPORT + i}); ";
                    // The loop index is appended to each parameter name so every insert has its
                    // own set. With two user grants, the batch binds @TemplateId0, @UserId0,
                    // @isRead0 and so on for the first, and the same names ending in 1 for the
                    // second. These stay distinct from the unsuffixed @TemplateId used by the
                    // delete and update.
                    cmd.Parameters.Add(PARAM_TEMPLATE_PERM_ID + i, SqlDbType.Int);
                    cmd.Parameters[PARAM_TEMPLATE_PERM_ID + i].Value = permissionUpdate.Id;
                    cmd.Parameters.Add(ownerParam + i, SqlDbType.NVarChar);
                    cmd.Parameters[ownerParam + i].Value = ownerId;
                    cmd.Parameters.Add(PARAM_READ + i, SqlDbType.Bit);
                    cmd.Parameters[PARAM_READ + i].Value = permission.Read;
                    cmd.Parameters.Add(PARAM_WRITE + i, SqlDbType.Bit);
                    cmd.Parameters[PARAM_WRITE + i].Value = permission.Write;
                    cmd.Parameters.Add(PARAM_RUN + i, SqlDbType.Bit);
                    cmd.Parameters[PARAM_RUN + i].Value = permission.Run;
                    cmd.Parameters.Add(PARAM_SCHEDULE + i, SqlDbType.Bit);
                    cmd.Parameters[PARAM_SCHEDULE + i].Value = permission.Schedule;
                    cmd.Parameters.Add(PARAM_READ_GEN_REPORT + i, SqlDbType.Bit);
                    cmd.Parameters[PARAM_READ_GEN_REPORT + i].Value = permission.ReadGeneratedReport;
                    i++;
                }
            }
            else
            {
                // A public entry stores no grants, and the request's list is emptied to match.
                permissionUpdate.Permissions = new Permissions[0];
            }

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Gets a specific template folder from the DB with all of it's permissions
        /// </summary>
        /// <param name="path">The complete path of the templates folder</param>
        /// <returns></returns>
        public Template getTemplateFolderByPath(string path, bool purify = true) {
            // Opens its own connection for the private overload below.
            Template template = null;

            using (SqlConnection conn = new SqlConnection(connStr())) {
                conn.Open();
                template = getTemplateFolderByPath(path, conn);
                conn.Close();
            }

            return template;
        }

        private Template getTemplateFolderByPath(string path, SqlConnection conn) {
            Template t = null;
            if (path != null)
            {
                // An encoded space (%20) is turned back into a plain space before matching, so
                // URL-style paths find their folder.
                path = path.Replace("%20", " ");
            }

            if (path == null || path.Length == 0)
                return null;

            // Get rid of folder name
            string[] pathParts = path.Split('/');
            // The path must end with a slash, as the path of a folder's entries does.
            // "reports/sales/" splits into "reports", "sales" and a trailing empty part, so the
            // second-to-last part, "sales", is the folder name. The text before the last
            // occurrence of that name, "reports/", is the folder's own path.
            string name = pathParts[pathParts.Length - 2];
            string pathTrimmed = path.Substring(0, path.LastIndexOf(name));

            SqlCommand cmd = conn.CreateCommand();
            if (path.Length > 0)
            {
                cmd.CommandText = $"SELECT * FROM {TEMPLATES_TABLE} WHERE {PATH}={PARAM_TEMPLATE_PATH} AND {NAME}={PARAM_TEMPLATE_NAME};";
                cmd.Parameters.Add(PARAM_TEMPLATE_PATH, SqlDbType.NVarChar);
                cmd.Parameters[PARAM_TEMPLATE_PATH].Value = pathTrimmed;
                cmd.Parameters.Add(PARAM_TEMPLATE_NAME, SqlDbType.NVarChar);
                cmd.Parameters[PARAM_TEMPLATE_NAME].Value = name;
            }

            SqlDataReader rdr = cmd.ExecuteReader();
            // Only the first matching row is read. With no match, the method returns null without
            // querying permissions.
            if (rdr.Read())
            {
                t = readTemplate(rdr);
            }
            rdr.Close();

            // populates template permissions
            if (t != null)
                populateTemplatePermissions(t, conn);

            return t;
        }

        /// <summary>
        /// Gets template permissions for a specific template. Call within a connection  + close.
        /// </summary>
        /// <param name="conn">SQL connection with database</param>
        /// <param name="t">template to populate</param>
        private void populateTemplatePermissions(Template t, SqlConnection conn) {

            SqlCommand cmd = conn.CreateCommand();

            // Grab wrapped template permissions
            cmd.CommandText = $"SELECT * FROM {TEMPLATES_WRAPPED_PERMISSIONS_TABLE} WHERE {TEMPLATE_PERM_ID}={t.Id};";
            // The id is an int placed straight into the SQL text. With no wrapped row, isPrivate
            // and isSeparate keep whatever values the template already had.
            SqlDataReader rdr = cmd.ExecuteReader();
            if (rdr.Read()) {
                t.isPrivate = (bool)rdr[IS_PRIVATE];
                t.isSeparate = (bool)rdr[IS_SEPARATE];
            }
            rdr.Close();

            // Get template Permissions
            cmd.CommandText = $"SELECT * FROM {TEMPLATES_PERMISSIONS_TABLE} WHERE {TEMPLATE_PERM_ID}={t.Id};";
            rdr = cmd.ExecuteReader();
            List<Permissions> permissions = new List<Permissions>();
            // readPermissions returns placeholder objects that hold only the group or user id.
            while (rdr.Read()) {
                Permissions p = readPermissions(conn, rdr);
                permissions.Add(p);
            }
            rdr.Close();

            // fill out user or group on permission
            foreach (var permission in permissions) {
                // The placeholders are filled in only after the reader is closed. These lookups
                // run commands on the same connection, which SqlClient refuses while a reader is
                // open unless multiple active result sets are enabled.
                if (permission.Group != null) {
                    permission.Group = GroupMgr.Instance.getGroup(permission.Group.Id, conn);
                } else if (permission.User != null) {
                    permission.User = UserMgr.getUser(permission.User.Id, conn);
                }
            }

            t.Permissions = permissions.ToArray();
        }

        /// <summary>
        /// Builds a grant from a TemplatePermissions row and records only the id of its group or
        /// user, leaving the full lookup to populateTemplatePermissions.
        /// </summary>
        private Permissions readPermissions(SqlConnection conn, SqlDataReader rdr) {
            Permissions permission = new Permissions
            {
                Id = (int)rdr[TEMPLATE_ID],
                Read = (bool)rdr[READ],
                Write = (bool)rdr[WRITE],
                Run = (bool)rdr[RUN],
                Schedule = (bool)rdr[SCHEDULE],
                ReadGeneratedReport = (bool)rdr[READ_GEN_REPORT]
        };

            string groupId = null;
            if (!(rdr[GROUP_ID] is DBNull)) {
            groupId = (string)rdr[GROUP_ID];
            }
            string userId = null;
            if (!(rdr[USER_ID] is DBNull)) {
            userId = (string)rdr[USER_ID];
            }


            // fill out user or group on permission
            if (groupId != null) {
            permission.Group = new GroupModel { Id = groupId };
            } else if (userId != null) {
            permission.User = new UserReturnModel { Id = userId };
            }
            return permission;
            }
    }
}
