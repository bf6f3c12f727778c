/*
 * Stores and reads SQL Server records for pod files and folders, together with the datasources,
 * variables and body items parsed from each file, the links between them, associated templates and
 * per-user or per-group permissions. Each record is located by its enclosing path and its name.
 * The path ends in '/', or is empty at the root, so a folder's children carry that folder's path
 * plus its name plus '/'. A new entry is created with createPodFile, which copies the enclosing
 * folder's permissions. processPodFile then reads the uploaded file and inserts its metadata,
 * while a static set of ids marks files still in processing for checkPodFile. Reads build the row
 * with readPodFile, optionally load datasources and variables before body items so links resolve
 * by id, and finish with populatePod for permissions. Permission changes on a folder spread
 * recursively to every child not marked separate.
 */
using obviLor.BusinessLogic;
using obviLor.Exceptions;
using obviLor.Models;
using log4net;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace obviLor.Controllers.Managers
{

    /// <summary>
    /// The private constructor means every caller goes through Instance, and the insert batches
    /// lock on that one object. connStr, SetParam and ContextUsername are not declared in this
    /// sealed class, so they come from the DbMgr base.
    /// </summary>
    public sealed class PodMgr : DbMgr
    {
        /// <summary>
        /// The log4net logger
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(PodMgr));

        //table/field names and indexes
        private const String SQL_CLIENT_CLASSNAME = "System.Data.SqlClient";

        private const string ADO_TYPE = "sql";
        private const string JSON_TYPE = "json";
        private const string XML_TYPE = "xml";
        private const string SF_TYPE = "salesforce";
        private const string ODATA_TYPE = "odata";

        private const String PODS_TABLE = "Rdlxs";
        private const String DATASOURCES_TABLE = "Datasources";
        private const String VARIABLES_TABLE = "Variables";
        private const String BODY_ITEMS_TABLE = "Pod";
        private const String TEMPLATES_TABLE = "Templates";
        private const String TEMPLATE_POD_TABLE = "TemplatePod";
        private const String POD_PERMISSION_TABLE = "PodPermissions";

        /// <summary>
        /// Each column name is paired with an @-prefixed parameter name. Both are spliced into SQL
        /// text by interpolation, while the values themselves always travel as SqlCommand
        /// parameters, so renaming a column means changing only these constants.
        /// </summary>
        private const String POD_PERM_ID = "PodId";
        private const String PARAM_POD_PERM_ID = "@PodId";

        private const String USER_ID = "UserId";
        private const String PARAM_USER_ID = "@UserId";

        private const String GROUP_ID = "GroupId";
        private const String PARAM_GROUP_ID = "@GroupId";

        private const String READ = "isRead";
        private const String PARAM_READ = "@isRead";

        private const String WRITE = "isWrite";
        private const String PARAM_WRITE = "@isWrite";


        private const String IS_PRIVATE = "isPrivate";
        private const String PARAM_IS_PRIVATE = "@isPrivate";

        private const String IS_SEPARATE = "isSeparate";
        private const String PARAM_IS_SEPARATE = "@isSeparate";

        /// <summary>
        /// Several tables share column names such as Id and name, so equal strings back different
        /// constants. The FULL_ forms prefix the table name so the two-table join in
        /// GetFirstDocletPod can tell the pods table's columns from the body items table's.
        /// </summary>
        private const String POD_ID = "Id";
        private const String FULL_POD_FILE_ID = PODS_TABLE + "." + POD_ID;
        private const String PARAM_POD_ID = "@Id";

        private const String OWNER_ID = "ownerId";
        private const String PARAM_POD_OWNER_ID = "@" + OWNER_ID;

        private const String PATH = "path";
        private const String FULL_POD_FILE_PATH = PODS_TABLE + "." + PATH;
        private const String PARAM_POD_PATH = "@" + PATH;

        private const String NAME = "name";
        private const String FULL_POD_FILE_NAME = PODS_TABLE + "." +  NAME;
        private const String PARAM_POD_NAME = "@" + NAME;

        private const String CREATED = "created";
        private const String PARAM_POD_CREATED = "@" + CREATED;

        private const String MODIFIED = "modified";
        private const String PARAM_POD_MODIFIED = "@" + MODIFIED;

        private const String MODIFIED_BY = "modifiedBy";
        private const String PARAM_POD_MODIFIED_BY = "@" + MODIFIED_BY;

        private const String IS_DIRECTORY = "isDirectory";
        private const String PARAM_IS_DIRECTORY = "@" + IS_DIRECTORY;

        private const String HAS_LOCAL_REFS = "hasLocalRefs";
        private const String PARAM_HAS_LOCAL_REFS = "@" + HAS_LOCAL_REFS;

        private const String DATASOURCE_ID = "Id";
        private const String DATASOURCE_NAME = "name";
        private const String PARAM_DATASOURCE_NAME = "@" + DATASOURCE_NAME;

        private const String DATASOURCE_CONNECTION_STRING = "connectionString";
        private const String PARAM_DATASOURCE_CONNECTION_STRING = "@" + DATASOURCE_CONNECTION_STRING;

        private const String DATASOURCE_POD_PARENT = "podItemParent";
        private const String PARAM_DATASOURCE_POD_PARENT = "@" + DATASOURCE_POD_PARENT;

        private const String DATASOURCE_REFERENCE = "reference";
        private const String PARAM_DATASOURCE_REFERENCE = "@" + DATASOURCE_REFERENCE;

        private const String DATASOURCE_TYPE = "type";
        private const String PARAM_DATASOURCE_TYPE = "@" + DATASOURCE_TYPE;

        private const String DATASOURCE_CLASS = "className";
        private const String PARAM_DATASOURCE_CLASS = "@" + DATASOURCE_CLASS;

        private const String DATASOURCE_SCHEMA_URI = "SchemaUri";
        private const String PARAM_DATASOURCE_SCHEMA_URI = "@" + DATASOURCE_SCHEMA_URI;

        private const String DATASOURCE_USERNAME = "Username";
        private const string PARAM_DATASOURCE_USERNAME = "@" + DATASOURCE_USERNAME;

        private const String DATASOURCE_PASSWORD = "Password";
        private const string PARAM_DATASOURCE_PASSWORD = "@" + DATASOURCE_PASSWORD;

        private const String DATASOURCE_DOMAIN = "Domain";
        private const string PARAM_DATASOURCE_DOMAIN = "@" + DATASOURCE_DOMAIN;

        private const String DATASOURCE_ODATA_VERSION = "ODataVersion";
        private const string PARAM_DATASOURCE_ODATA_VERSION = "@" + DATASOURCE_ODATA_VERSION;

        private const String DATASOURCE_ODATA_PROTOCOL = "ODataProtocol";
        private const string PARAM_DATASOURCE_ODATA_PROTOCOL = "@" + DATASOURCE_ODATA_PROTOCOL;

        private const String DATASOURCE_SALESFORCE_TOKEN = "salesforceToken";
        private const string PARAM_DATASOURCE_SALESFORCE_TOKEN = "@" + DATASOURCE_SALESFORCE_TOKEN;

        private const String VARIABLE_ID = "Id";
        private const String VARIABLE_NAME = "name";
        private const String PARAM_VARIABLE_NAME = "@" + VARIABLE_NAME;

        private const String VARIABLE_TYPE = "type";
        private const String PARAM_VARIABLE_TYPE = "@" + VARIABLE_TYPE;

        private const String VARIABLE_VALUE = "value";
        private const String PARAM_VARIABLE_VALUE = "@" + VARIABLE_VALUE;

        private const String VARIABLE_POD_PARENT = "podItemParent";
        private const String PARAM_VARIABLE_POD_PARENT = "@" + VARIABLE_POD_PARENT;

        private const String VARIABLE_REQUIRED = "required";
        private const String PARAM_VARIABLE_REQUIRED = "@" + VARIABLE_REQUIRED;

        private const String BODY_ITEM_ID = "Id";
        private const String PARAM_BODY_ITEM_ID = "@" + BODY_ITEM_ID;

        private const String BODY_ITEM_NAME = "name";
        private const String FULL_BODY_ITEM_NAME = BODY_ITEMS_TABLE +"." +BODY_ITEM_NAME ;
        private const String PARAM_BODY_ITEM_NAME = "@" + BODY_ITEM_NAME;

        private const String BODY_ITEM_TYPE = "type";
        private const String PARAM_BODY_ITEM_TYPE = "@" + BODY_ITEM_TYPE;

        private const String BODY_ITEM_PARENT = "parent";
        private const String FULL_BODY_ITEM_PARENT = BODY_ITEMS_TABLE + "." + BODY_ITEM_PARENT;
        private const String PARAM_BODY_ITEM_PARENT = "@" + BODY_ITEM_PARENT;

        private const String BODY_ITEM_GUID = "guid";
        private const String FULL_BODY_ITEM_GUID = BODY_ITEMS_TABLE + "." + BODY_ITEM_GUID;
        private const String PARAM_BODY_ITEM_GUID = "@" + BODY_ITEM_GUID;

        /// <summary>
        /// Link tables joining a body item to the datasources and variables it uses, filled by
        /// recordBodyItemRelations and read by getBodyItemRelations.
        /// </summary>
        private const String BODY_ITEM_DATASOURCE_TABLE = "BodyItemDatasource";
        private const String BODY_ITEM_DATASOURCE_BODY_ITEM_ID = "BodyItemId";
        private const String PARAM_BODY_ITEM_DATASOURCE_BODY_ITEM_ID = "@" + BODY_ITEM_DATASOURCE_BODY_ITEM_ID;
        private const String BODY_ITEM_DATASOURCE_DATASOURCE_ID = "DataSourceId";
        private const String PARAM_BODY_ITEM_DATASOURCE_DATASOURCE_ID = "@" + BODY_ITEM_DATASOURCE_DATASOURCE_ID;

        private const String BODY_ITEM_VARIABLE_TABLE = "BodyItemVariable";
        private const String BODY_ITEM_VARIABLE_BODY_ITEM_ID = "BodyItemId";
        private const String PARAM_BODY_ITEM_VARIABLE_BODY_ITEM_ID = "@" + BODY_ITEM_VARIABLE_BODY_ITEM_ID;
        private const String BODY_ITEM_VARIABLE_VARIABLE_ID = "VariableId";
        private const String PARAM_BODY_ITEM_VARIABLE_VARIABLE_ID = "@" + BODY_ITEM_VARIABLE_VARIABLE_ID;

        /// <summary>
        /// Ids of pod files whose metadata is being read in. Being static on a singleton, the set
        /// is shared by every request in the process. checkPodFile and setPodFilesProcessing lock
        /// on the set itself, so reads and writes of it never overlap.
        /// </summary>
        private static HashSet<int> processingPodFiles = new HashSet<int>();

        private const string TEMPLATE_ID = "Id";
        private const string PARAM_TEMPLATE_ID = "@" + TEMPLATE_ID;

        private const string TEMPLATE_NAME = "name";
        private const string PARAM_TEMPLATE_NAME = "@" + TEMPLATE_NAME;

        private const string TEMPLATE_POD_TEMPLATE_ID = "TemplateId";
        private const string PARAM_TEMPLATE_POD_TEMPLATE_ID = "@" + TEMPLATE_POD_TEMPLATE_ID;

        private const string TEMPLATE_POD_GUID = "Guid";
        private const string PARAM_TEMPLATE_POD_GUID = "@" + TEMPLATE_POD_GUID;

        /// <summary>
        /// The single shared instance; the property initializer runs once, and the constructor
        /// below is private, so no other instance can exist.
        /// </summary>
        public static PodMgr Instance { get; } = new PodMgr();

        /// <summary>
        /// Private constructor to prevent instantiation outside the class.
        /// </summary>
        private PodMgr()
        {
        }

        /// <summary>
        /// Creates the specified pod file if a DB entry does not already exist for a pod file with the same path and name.
        /// </summary>
        /// <param name="pod">The CreatePod file containing the information required to create a DB for a pod.</param>
        /// <param name="purify">Defines whether to modify the model pod before returning.</param>
        /// <returns>
        /// A created PodFile object or null of creation fails.
        /// </returns>
        public async Task<CreatePodFileResult> createPodFile(CreatePodFile pod, bool purify = true)
        {
            // The result is either the existing entry with Replace set, the newly inserted entry,
            // or null when the insert's read-back returns no row.
            CreatePodFileResult ret;
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();

                SqlCommand cmd = conn.CreateCommand();
                // Path and name together identify an entry, so this looks for one with the same
                // pair before inserting anything.
                cmd.CommandText = "SELECT TOP(1) * " +
                  $"FROM {PODS_TABLE} " +
                  $"WHERE {PATH}={PARAM_POD_PATH}" +
                  $" AND {NAME}={PARAM_POD_NAME}";
                SetParam(cmd, PARAM_POD_PATH, System.Data.SqlDbType.NVarChar, pod.Path);
                SetParam(cmd, PARAM_POD_NAME, System.Data.SqlDbType.NVarChar, pod.Name);
                var rdr = await cmd.ExecuteReaderAsync();
                // A match is returned as found with Replace set, and nothing is written. Purify
                // and the copy of folder permissions below are skipped on this branch, so the
                // caller gets the stored row unchanged.
                if (rdr.HasRows)
                {
                    await rdr.ReadAsync();
                    ret = new CreatePodFileResult(readPodFile(rdr)) { Replace = true };
                    rdr.Close();
                    return ret;
                }
                rdr.Close();

                cmd = conn.CreateCommand();
                // One batch inserts the row and selects it back by SCOPE_IDENTITY, which yields
                // the identity made in this same batch. isPrivate and isSeparate are not in the
                // column list, yet readPodFile casts both to bool, so the table must supply
                // non-null values for them.
                cmd.CommandText = $"INSERT INTO {PODS_TABLE} " +
                    $"({PATH},{NAME},{CREATED},{MODIFIED},{OWNER_ID},{MODIFIED_BY},{IS_DIRECTORY},{HAS_LOCAL_REFS})" +
                    "VALUES" +
                    $"({PARAM_POD_PATH},{PARAM_POD_NAME},{PARAM_POD_CREATED},{PARAM_POD_MODIFIED},{PARAM_POD_OWNER_ID},{PARAM_POD_MODIFIED_BY},{PARAM_IS_DIRECTORY},{PARAM_HAS_LOCAL_REFS});" +
                    $"SELECT * FROM {PODS_TABLE} WHERE + {POD_ID} = SCOPE_IDENTITY();";
                SetParam(cmd, PARAM_POD_PATH, System.Data.SqlDbType.NVarChar, pod.Path);
                SetParam(cmd, PARAM_POD_NAME, System.Data.SqlDbType.NVarChar, pod.Name);
                // DateTime.Now is read twice, in local server time, so created and modified can
                // differ by a few ticks on a new row.
                SetParam(cmd, PARAM_POD_CREATED, System.Data.SqlDbType.DateTime, DateTime.Now);
                SetParam(cmd, PARAM_POD_MODIFIED, System.Data.SqlDbType.DateTime, DateTime.Now);
                SetParam(cmd, PARAM_IS_DIRECTORY, System.Data.SqlDbType.Bit, pod.IsDirectory);
                SetParam(cmd, PARAM_HAS_LOCAL_REFS, System.Data.SqlDbType.Bit, false);

                // The same context user becomes both owner and last modifier. A parameter whose
                // Value is null is treated by ADO.NET as not supplied, so a missing user is sent
                // as DBNull to store SQL NULL instead.
                string userName = ContextUsername;
                cmd.Parameters.Add(PARAM_POD_OWNER_ID, System.Data.SqlDbType.NVarChar);
                if (userName != null)
                {
                    cmd.Parameters[PARAM_POD_OWNER_ID].Value = userName;
                }
                else
                {
                    cmd.Parameters[PARAM_POD_OWNER_ID].Value = DBNull.Value;
                }

                cmd.Parameters.Add(PARAM_POD_MODIFIED_BY, System.Data.SqlDbType.NVarChar);
                if (userName != null)
                {
                    cmd.Parameters[PARAM_POD_MODIFIED_BY].Value = userName;
                }
                else
                {
                    cmd.Parameters[PARAM_POD_MODIFIED_BY].Value = DBNull.Value;
                }

                // Only the ExecuteReader call is inside the lock, so it serialises batch execution
                // between threads of this process and does nothing across processes or servers.
                lock (Instance)
                {
                    rdr = cmd.ExecuteReader();
                }

                rdr.Read();

                // With no row read back the method returns null, as the doc comment's failure
                // case.
                if (!rdr.HasRows)
                {
                    return null;
                }

                ret = new CreatePodFileResult(readPodFile(rdr));
                rdr.Close();

                // Purify runs before permissions are attached, so the permission list set below
                // survives on the returned object.
                if (purify)
                {
                    ret.Purify();
                }

                //Copy the privacy of the folder that the doclet is inside of
                PodFile parentPod = getPodFolderByPath(ret.Path,conn);
                if(parentPod != null)
                {
                    // The object initializer leaves isSeparate at the class default. When that
                    // default is false, updatePodPermissions ignores these copied values and reads
                    // the folder's permissions again itself, which gives the same result here.
                    WrappedPermission permissionUpdate = new WrappedPermission
                    {
                        Id = ret.Id.ToString(),
                        isPrivate = parentPod.isPrivate,
                        Permissions = parentPod.Permissions
                    };
                    updatePodPermissions(permissionUpdate, ret, conn);
                    // updatePodPermissions may replace the list, for example with an empty one
                    // when the folder is public, so the entry takes whatever list it settled on.
                    ret.Permissions = permissionUpdate.Permissions;
                }
                else
                {
                    ret.Permissions = new Permissions[0];
                }

                conn.Close();
            }

            return ret;
        }

        /// <summary>
        /// Updates the path, name and modification time of the specified pod file.
        /// </summary>
        /// <param name="pod">The PodFile object to update the DB with.</param>
        /// <returns>
        /// A PodFile object.
        /// </returns>
        public PodFile updatePodFile(PodFile pod)
        {
            // Only path, name and modified are written. Owner, modifiedBy, privacy and metadata
            // rows are left as stored.
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = $"UPDATE {PODS_TABLE} SET {PATH}={PARAM_POD_PATH}, {NAME}={PARAM_POD_NAME}, {MODIFIED}={PARAM_POD_MODIFIED} WHERE {POD_ID}={PARAM_POD_ID};";
                cmd.Parameters.Add(PARAM_POD_PATH, System.Data.SqlDbType.NVarChar);
                cmd.Parameters[PARAM_POD_PATH].Value = pod.Path;
                cmd.Parameters.Add(PARAM_POD_NAME, System.Data.SqlDbType.NVarChar);
                cmd.Parameters[PARAM_POD_NAME].Value = pod.Name;
                cmd.Parameters.Add(PARAM_POD_MODIFIED, System.Data.SqlDbType.DateTime);
                // The timestamp is set on the passed object before it is bound, so the returned
                // object matches the row. No check is made that the id exists; an unknown id
                // simply updates nothing.
                pod.Modified = DateTime.Now;
                cmd.Parameters[PARAM_POD_MODIFIED].Value = pod.Modified;
                cmd.Parameters.Add(PARAM_POD_ID, System.Data.SqlDbType.Int);
                cmd.Parameters[PARAM_POD_ID].Value = pod.Id;
                cmd.ExecuteNonQuery();
                conn.Close();
            }
            return pod;
        }

        /// <summary>
        /// Gives the entries under a renamed or moved folder their new path: every row whose path
        /// begins with the folder's old path and name, such as "box/" or "box/inner/", takes the
        /// new prefix in its place.
        /// </summary>
        public void movePodFolderEntries(string oldPrefix, string newPrefix)
        {
            // The match compares the first LEN(@OldPrefix) characters of each path with the old
            // prefix, and the rest of the path is kept after the new one. With old "box/" (length
            // 4) and new "crate/", the path "box/inner/" keeps "inner/" from character 5 on and
            // becomes "crate/inner/".
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = $"UPDATE {PODS_TABLE} SET {PATH}=CONCAT(@NewPrefix, SUBSTRING({PATH}, LEN(@OldPrefix) + 1, LEN({PATH}))) WHERE SUBSTRING({PATH}, 1, LEN(@OldPrefix))=@OldPrefix;";
                SetParam(cmd, "@NewPrefix", System.Data.SqlDbType.NVarChar, newPrefix);
                SetParam(cmd, "@OldPrefix", System.Data.SqlDbType.NVarChar, oldPrefix);
                cmd.ExecuteNonQuery();
                conn.Close();
            }
        }

        /// <summary>
        /// Stamps the current local time and the context user on one entry; TOP(1) caps the update
        /// at one row even though the id alone already selects it.
        /// </summary>
        public async Task MarkAsModified(int id)
        {
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText =
                    $"UPDATE TOP(1) {PODS_TABLE} " +
                    $"SET {MODIFIED}={PARAM_POD_MODIFIED}, {MODIFIED_BY}={PARAM_POD_MODIFIED_BY} " +
                    $"WHERE {POD_ID}={PARAM_POD_ID}";
                SetParam(cmd, PARAM_POD_MODIFIED, System.Data.SqlDbType.DateTime, DateTime.Now);
                SetParam(cmd, PARAM_POD_MODIFIED_BY, System.Data.SqlDbType.NVarChar, ContextUsername);
                SetParam(cmd, PARAM_POD_ID, System.Data.SqlDbType.Int, id);
                await cmd.ExecuteNonQueryAsync();

            }
        }

        /// <summary>
        /// Sets the flag that processPodFile derives from HasLocalDS; an unknown id updates no row
        /// and raises no error.
        /// </summary>
        public async Task MarkHasLocalRefs(int id, bool hasLocalRefs)
        {
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();

                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText =
                    $"UPDATE TOP(1) {PODS_TABLE} " +
                    $"SET {HAS_LOCAL_REFS}={PARAM_HAS_LOCAL_REFS} " +
                    $"WHERE {POD_ID}={PARAM_POD_ID}";
                SetParam(cmd, PARAM_HAS_LOCAL_REFS, System.Data.SqlDbType.Bit, hasLocalRefs);
                SetParam(cmd, PARAM_POD_ID, System.Data.SqlDbType.Int, id);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Removes the variable, datasource and body item rows whose parent is this pod. Running
        /// processPodFile again without this adds a second set of rows, since the add methods only
        /// insert, and addBodyItems would find the old guids and throw.
        /// </summary>
        public async Task ClearPodFileMetadata(int podFileId)
        {
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                // The parameter is bound once and stays on the command while its text is swapped
                // for each of the three deletes below.
                SetParam(cmd, PARAM_POD_ID, System.Data.SqlDbType.Int, podFileId);
                cmd.CommandText = $"DELETE FROM {VARIABLES_TABLE} WHERE {VARIABLE_POD_PARENT}={PARAM_POD_ID}";
                await cmd.ExecuteNonQueryAsync();

                cmd.CommandText = $"DELETE FROM {DATASOURCES_TABLE} WHERE {DATASOURCE_POD_PARENT}={PARAM_POD_ID}";
                await cmd.ExecuteNonQueryAsync();

                cmd.CommandText = $"DELETE FROM {BODY_ITEMS_TABLE} WHERE {BODY_ITEM_PARENT}={PARAM_POD_ID}";
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Reads the uploaded file behind a pod entry and inserts its datasources, variables and
        /// body items. The steps run in a set order, and the processing mark is cleared however the
        /// method ends.
        /// </summary>
        public async Task processPodFile(int id, bool purify = false)
        {
            try
            {
                // A shallow read is enough: p only supplies the file's path and name here, and
                // addBodyItems fills in its variables and datasources later.
                PodFile p = getPodFile(id, deep: false, purify: purify);

                // HttpContext.Current is only set while a request is being handled, so this call
                // must run within one. The file sits under the upload directory at the entry's
                // path and name.
                string podFileName = HttpContext.Current.Server.MapPath(AppUtil.composeFilePath(AppConstants.PodUploadDir, p.Path, p.Name));
                WindwardArrow.net.windward.arrow.datasource.udt.RdlxFile rdlxFile = new WindwardArrow.net.windward.arrow.datasource.udt.RdlxFile(new Kailua.net.windward.utils.FileUtils.ConnectInfo(podFileName));

                //  Mark if this POD contains local references (file://).
                await MarkHasLocalRefs(id, HasLocalDS(rdlxFile.DataSources));

                var datasources = rdlxFile.DataSources;
                // Datasources and variables go in first because addBodyItems reloads them to learn
                // their new ids for the link rows.
                addDatasources(id, datasources);

                var variables = rdlxFile.Parameters;
                addVariables(id, variables);

                var bodyItems = rdlxFile.BodyItems;
                addBodyItems(id, p, bodyItems);
            }
            finally
            {
                // the processing mark is cleared also when processing fails
                setPodFilesProcessing(id, false);
            }
        }

        /// <summary>
        /// Returns true as soon as any XML or JSON datasource has a URL that is not an absolute URI
        /// or uses the file scheme. Other datasource types leave sUrl null and are skipped.
        /// </summary>
        private bool HasLocalDS(IEnumerable<WindwardArrow.net.windward.arrow.datasource.udt.UdtDataSource> datasources)
        {
            foreach(var ds in datasources)
            {
                string sUrl = null;

                WindwardArrow.net.windward.arrow.datasource.xml.XmlDataSourceInfo dsiXml = ds.Datasource as WindwardArrow.net.windward.arrow.datasource.xml.XmlDataSourceInfo;
                if (dsiXml != null)
                    sUrl = dsiXml.Url;

                WindwardArrow.net.windward.arrow.datasource.json.JsonDataSourceInfo dsiJson = ds.Datasource as WindwardArrow.net.windward.arrow.datasource.json.JsonDataSourceInfo;
                if (dsiJson != null)
                    sUrl = dsiJson.Url;

                if (sUrl == null)
                    continue;

                Uri uri;
                // For example, a relative "data/orders.xml" fails TryCreate with UriKind.Absolute
                // and counts as local, and so does a "file:" URI. An absolute http address passes
                // and the loop moves on.
                if (!Uri.TryCreate(sUrl, UriKind.Absolute, out uri) || uri.Scheme == Uri.UriSchemeFile)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Inserts one row per report variable under the pod id, with its name, numeric type, first
        /// default value and required flag.
        /// </summary>
        private void addVariables(int podId, WindwardArrow.net.windward.arrow.datasource.udt.UdtVariable[] variables)
        {
            if (variables == null)//Skip variables if the Doclet doesn't have any
                return;

            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                // A single command is prepared once; only parameter values change per variable, so
                // every insert runs with the same text and types.
                cmd.CommandText = $"INSERT INTO {VARIABLES_TABLE} ({VARIABLE_NAME}, {VARIABLE_TYPE}, {VARIABLE_VALUE}, {VARIABLE_POD_PARENT}, {VARIABLE_REQUIRED}) VALUES ({PARAM_VARIABLE_NAME}, {PARAM_VARIABLE_TYPE}, {PARAM_VARIABLE_VALUE}, {PARAM_VARIABLE_POD_PARENT}, {PARAM_VARIABLE_REQUIRED});";
                cmd.Parameters.Add(PARAM_VARIABLE_NAME, System.Data.SqlDbType.NVarChar);
                cmd.Parameters.Add(PARAM_VARIABLE_TYPE, System.Data.SqlDbType.Int);
                cmd.Parameters.Add(PARAM_VARIABLE_VALUE, System.Data.SqlDbType.NVarChar);
                cmd.Parameters.Add(PARAM_VARIABLE_POD_PARENT, System.Data.SqlDbType.Int);
                cmd.Parameters.Add(PARAM_VARIABLE_REQUIRED, System.Data.SqlDbType.Bit);

                foreach (var variable in variables)
                {
                    string sVarName = variable.Name;
                    // The enum is stored as its integer value, and getVariables turns it back with
                    // setTypeFromInt, so both sides must agree on the numbering.
                    int iVarType = (int)variable.Variable.VarType;
                    int iRequired = variable.Variable.Required ? 1 : 0;
                    var defaultValues = variable.Variable.DefaultValues;
                    // Only the first default value is kept. A variable with no defaults makes the
                    // index throw, and a null Value makes ToString throw, which stops the loop
                    // with earlier rows already inserted.
                    string sValue = defaultValues[0].Value.ToString();
                    cmd.Parameters[PARAM_VARIABLE_NAME].Value = sVarName;
                    cmd.Parameters[PARAM_VARIABLE_TYPE].Value = iVarType;
                    cmd.Parameters[PARAM_VARIABLE_VALUE].Value = sValue;
                    cmd.Parameters[PARAM_VARIABLE_POD_PARENT].Value = podId;
                    cmd.Parameters[PARAM_VARIABLE_REQUIRED].Value = iRequired;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Inserts one row per datasource of the file under the pod id, after converting each to
        /// the Datasource model.
        /// </summary>
        private void addDatasources(int podId, WindwardArrow.net.windward.arrow.datasource.udt.UdtDataSource[] datasources)
        {
            if (datasources == null)//Skip datasources if the Doclet doesn't have any
                return;

            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();

                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = $"INSERT INTO {DATASOURCES_TABLE} (" +
                    $"{DATASOURCE_NAME}," +
                    $"{DATASOURCE_CONNECTION_STRING}," +
                    $"{DATASOURCE_TYPE}," +
                    $"{DATASOURCE_CLASS}," +
                    $"{DATASOURCE_POD_PARENT}," +
                    $"{DATASOURCE_REFERENCE}," +
                    $"{DATASOURCE_SCHEMA_URI}," +
                    $"{DATASOURCE_USERNAME}," +
                    $"{DATASOURCE_PASSWORD}," +
                    $"{DATASOURCE_DOMAIN}," +
                    $"{DATASOURCE_ODATA_VERSION}," +
                    $"{DATASOURCE_ODATA_PROTOCOL}," +
                    $"{DATASOURCE_SALESFORCE_TOKEN}" +
                    ") VALUES (" +
                    $"{PARAM_DATASOURCE_NAME}," +
                    $"{PARAM_DATASOURCE_CONNECTION_STRING}," +
                    $"{PARAM_DATASOURCE_TYPE}," +
                    $"{PARAM_DATASOURCE_CLASS}," +
                    $"{PARAM_DATASOURCE_POD_PARENT}," +
                    $"{PARAM_DATASOURCE_REFERENCE}," +
                    $"{PARAM_DATASOURCE_SCHEMA_URI}," +
                    $"{PARAM_DATASOURCE_USERNAME}," +
                    $"{PARAM_DATASOURCE_PASSWORD}," +
                    $"{PARAM_DATASOURCE_DOMAIN}," +
                    $"{PARAM_DATASOURCE_ODATA_VERSION}," +
                    $"{PARAM_DATASOURCE_ODATA_PROTOCOL}," +
                    $"{PARAM_DATASOURCE_SALESFORCE_TOKEN}" +
                    ");";

                cmd.Parameters.Add(PARAM_DATASOURCE_POD_PARENT, System.Data.SqlDbType.Int);
                cmd.Parameters.Add(PARAM_DATASOURCE_NAME, System.Data.SqlDbType.NVarChar);
                cmd.Parameters.Add(PARAM_DATASOURCE_TYPE, System.Data.SqlDbType.NVarChar);
                cmd.Parameters.Add(PARAM_DATASOURCE_CONNECTION_STRING, System.Data.SqlDbType.NVarChar);
                cmd.Parameters.Add(PARAM_DATASOURCE_CLASS, System.Data.SqlDbType.NVarChar);
                cmd.Parameters.Add(PARAM_DATASOURCE_REFERENCE, System.Data.SqlDbType.NVarChar);
                cmd.Parameters.Add(PARAM_DATASOURCE_SCHEMA_URI, System.Data.SqlDbType.NVarChar);
                cmd.Parameters.Add(PARAM_DATASOURCE_USERNAME, System.Data.SqlDbType.NVarChar);
                cmd.Parameters.Add(PARAM_DATASOURCE_PASSWORD, System.Data.SqlDbType.NVarChar);
                cmd.Parameters.Add(PARAM_DATASOURCE_DOMAIN, System.Data.SqlDbType.NVarChar);
                cmd.Parameters.Add(PARAM_DATASOURCE_ODATA_VERSION, System.Data.SqlDbType.NVarChar);
                cmd.Parameters.Add(PARAM_DATASOURCE_ODATA_PROTOCOL, System.Data.SqlDbType.NVarChar);
                cmd.Parameters.Add(PARAM_DATASOURCE_SALESFORCE_TOKEN, System.Data.SqlDbType.NVarChar);

                foreach (var ds in datasources)
                {

                    // ArrowUtils turns each file datasource into the model whose fields map one to
                    // one onto the columns. Any field left null is stored as SQL NULL through the
                    // DBNull fallbacks below, since a null parameter value would count as not
                    // supplied.
                    Datasource dataSource = ArrowUtils.DSInfoToDatasource(ds.Name, ds.Datasource);

                    cmd.Parameters[PARAM_DATASOURCE_POD_PARENT].Value = podId;
                    cmd.Parameters[PARAM_DATASOURCE_NAME].Value = (object)dataSource.Name ?? DBNull.Value;
                    cmd.Parameters[PARAM_DATASOURCE_TYPE].Value = (object)dataSource.Type ?? DBNull.Value;
                    cmd.Parameters[PARAM_DATASOURCE_CONNECTION_STRING].Value = (object)dataSource.ConnectionString ?? DBNull.Value;
                    cmd.Parameters[PARAM_DATASOURCE_CLASS].Value = (object)dataSource.ClassName ?? DBNull.Value;
                    cmd.Parameters[PARAM_DATASOURCE_REFERENCE].Value = (object)dataSource.Uri ?? DBNull.Value;
                    cmd.Parameters[PARAM_DATASOURCE_SCHEMA_URI].Value = (object)dataSource.SchemaUri ?? DBNull.Value;
                    cmd.Parameters[PARAM_DATASOURCE_USERNAME].Value = (object)dataSource.Username ?? DBNull.Value;
                    cmd.Parameters[PARAM_DATASOURCE_PASSWORD].Value = (object)dataSource.Password ?? DBNull.Value;
                    cmd.Parameters[PARAM_DATASOURCE_DOMAIN].Value = (object)dataSource.Domain ?? DBNull.Value;
                    cmd.Parameters[PARAM_DATASOURCE_ODATA_VERSION].Value = (object)dataSource.ODataVersion ?? DBNull.Value;
                    cmd.Parameters[PARAM_DATASOURCE_ODATA_PROTOCOL].Value = (object)dataSource.ODataProtocol ?? DBNull.Value;
                    cmd.Parameters[PARAM_DATASOURCE_SALESFORCE_TOKEN].Value = (object)dataSource.SalesforceToken ?? DBNull.Value;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Inserts each body item of the file and links it to the variables and datasources it
        /// names.
        /// </summary>
        private void addBodyItems(int podId, PodFile p, WindwardArrow.net.windward.arrow.datasource.udt.UdtBodyItem[] bodyItems)
        {
            if (bodyItems == null)//Skip bodyItems if the Doclet doesn't have any
                return;

            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();

                // These reload the rows addVariables and addDatasources just inserted, so p now
                // holds their database ids for recordBodyItemRelations.
                getVariables(conn, p);
                getDatasources(conn, p);

                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = $"INSERT INTO {BODY_ITEMS_TABLE} ({BODY_ITEM_NAME}, {BODY_ITEM_TYPE}, {BODY_ITEM_PARENT}, {BODY_ITEM_GUID}) VALUES ({PARAM_BODY_ITEM_NAME}, {PARAM_BODY_ITEM_TYPE}, {PARAM_BODY_ITEM_PARENT}, {PARAM_BODY_ITEM_GUID}); SELECT * FROM {BODY_ITEMS_TABLE} WHERE {BODY_ITEM_ID} = SCOPE_IDENTITY();";
                cmd.Parameters.Add(PARAM_BODY_ITEM_NAME, System.Data.SqlDbType.NVarChar);
                cmd.Parameters.Add(PARAM_BODY_ITEM_TYPE, System.Data.SqlDbType.NVarChar);
                cmd.Parameters.Add(PARAM_BODY_ITEM_PARENT, System.Data.SqlDbType.Int);
                cmd.Parameters.Add(PARAM_BODY_ITEM_GUID, System.Data.SqlDbType.NVarChar);

                foreach (var bodyItem in bodyItems)
                {
                    // The guid check runs against every pod in the database, including items
                    // already inserted by this loop, so two items with one guid in the same file
                    // make the second throw. No transaction wraps the loop, so rows for earlier
                    // items remain after the exception.
                    var existingDoclet = GetFirstDocletPod(bodyItem.UdtGuid);
                    if (existingDoclet != null)
                        throw new DocletPodAlreadyExistsException("Doclet POD \"" + bodyItem.Name + "\" already exists in POD file " + existingDoclet.FilePath + existingDoclet.FileName);

                    cmd.Parameters[PARAM_BODY_ITEM_NAME].Value = bodyItem.Name;
                    // The stored type is the runtime .NET type name of the body item object, and
                    // getBodyItems reads it back as a plain string.
                    cmd.Parameters[PARAM_BODY_ITEM_TYPE].Value = bodyItem.GetType().ToString();
                    cmd.Parameters[PARAM_BODY_ITEM_PARENT].Value = podId;
                    cmd.Parameters[PARAM_BODY_ITEM_GUID].Value = bodyItem.UdtGuid;

                    SqlDataReader dr = null;
                    // The insert and the read-back of its new Id run under one lock on the
                    // singleton, so two such batches started by this process don't interleave.
                    lock (Instance)
                    {
                        dr = cmd.ExecuteReader();
                    }
                    dr.Read();
                    // The batch's SELECT returns the row just inserted, and its Id is needed for
                    // the link rows.
                    int bodyItemId = (int)dr[BODY_ITEM_ID];
                    dr.Close();

                    // The reader is closed first because the link inserts run on the same
                    // connection.
                    recordBodyItemRelations(conn, bodyItemId, bodyItem, p);
                }
            }
        }

        /// <summary>
        /// Matches names listed on the body item against the pod's loaded variables and
        /// datasources, and inserts a link row for each match.
        /// </summary>
        private void recordBodyItemRelations(SqlConnection conn, int bodyItemId, WindwardArrow.net.windward.arrow.datasource.udt.UdtBodyItem item, PodFile p)
        {

            Dictionary<String, ReportVariable> variables = new Dictionary<String, ReportVariable>();
            // Dictionary.Add throws on a repeated key, so two variables or two datasources with
            // the same name in one pod stop the linking with an exception.
            foreach (ReportVariable var in p.Variables)
            {
                variables.Add(var.Name, var);
            }

            Dictionary<String, Datasource> datasources = new Dictionary<String, Datasource>();
            foreach (Datasource ds in p.Datasources)
            {
                datasources.Add(ds.Name, ds);
            }

            SqlCommand cmd = conn.CreateCommand();
            cmd.CommandText = $"INSERT INTO {BODY_ITEM_VARIABLE_TABLE} ({BODY_ITEM_VARIABLE_BODY_ITEM_ID}, {BODY_ITEM_VARIABLE_VARIABLE_ID}) VALUES ({PARAM_BODY_ITEM_VARIABLE_BODY_ITEM_ID}, {PARAM_BODY_ITEM_VARIABLE_VARIABLE_ID});";
            cmd.Parameters.Add(PARAM_BODY_ITEM_VARIABLE_BODY_ITEM_ID, System.Data.SqlDbType.Int);
            cmd.Parameters.Add(PARAM_BODY_ITEM_VARIABLE_VARIABLE_ID, System.Data.SqlDbType.Int);
            // Names with no matching variable in this pod are skipped without an error, so such a
            // link is silently absent.
            foreach (String variable in item.Variables)
            {
                if (variables.Keys.Contains(variable))
                {
                    cmd.Parameters[PARAM_BODY_ITEM_VARIABLE_BODY_ITEM_ID].Value = bodyItemId;
                    cmd.Parameters[PARAM_BODY_ITEM_VARIABLE_VARIABLE_ID].Value = variables[variable].Id;
                    cmd.ExecuteNonQuery();
                }
            }

            // A second command is needed because the datasource link table has its own column and
            // parameter names.
            cmd = conn.CreateCommand();
            cmd.CommandText = $"INSERT INTO {BODY_ITEM_DATASOURCE_TABLE} ({BODY_ITEM_DATASOURCE_BODY_ITEM_ID}, {BODY_ITEM_DATASOURCE_DATASOURCE_ID}) VALUES ({PARAM_BODY_ITEM_DATASOURCE_BODY_ITEM_ID}, {PARAM_BODY_ITEM_DATASOURCE_DATASOURCE_ID});";
            cmd.Parameters.Add(PARAM_BODY_ITEM_DATASOURCE_BODY_ITEM_ID, System.Data.SqlDbType.Int);
            cmd.Parameters.Add(PARAM_BODY_ITEM_DATASOURCE_DATASOURCE_ID, System.Data.SqlDbType.Int);
            foreach (String dsName in item.Datasources)
            {
                if (datasources.Keys.Contains(dsName))
                {
                    cmd.Parameters[PARAM_BODY_ITEM_DATASOURCE_BODY_ITEM_ID].Value = bodyItemId;
                    cmd.Parameters[PARAM_BODY_ITEM_DATASOURCE_DATASOURCE_ID].Value = datasources[dsName].Id;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns false while the id is in the processing set and true otherwise. An id that was
        /// never marked also counts as ready.
        /// </summary>
        public bool checkPodFile(int podFileId)
        {
            lock (processingPodFiles)
            {
                if (processingPodFiles.Contains(podFileId))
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
        /// Checks whether a folder exists at a given location. A null or empty path counts as the
        /// root, which always exists.
        /// </summary>
        public bool PathExists(string path)
        {
            if (string.IsNullOrEmpty(path))
                return true;

            // A trailing slash is dropped and the rest split at the last slash. "a/b/" becomes
            // "a/b", giving enclosing folder "a/" and name "b". "b" has no slash, so the folder is
            // "" and the name is "b".
            string newPath = path[path.Length - 1] == '/' ? path.Substring(0, path.Length - 1) : path;

            var lastSlash = newPath.LastIndexOf('/');
            string enclosingFolder = lastSlash >= 0 ? newPath.Substring(0, lastSlash + 1) : "";
            string name = newPath.Substring(lastSlash + 1);

            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText =
                    $"SELECT TOP(1) * FROM {PODS_TABLE}" +
                    $" WHERE {PATH}={PARAM_POD_PATH} AND {NAME}={PARAM_POD_NAME} AND {IS_DIRECTORY}={PARAM_IS_DIRECTORY}";
                SetParam(cmd, PARAM_POD_PATH, System.Data.SqlDbType.NVarChar, enclosingFolder);
                SetParam(cmd, PARAM_POD_NAME, System.Data.SqlDbType.NVarChar, name);
                SetParam(cmd, PARAM_IS_DIRECTORY, System.Data.SqlDbType.Bit, true);
                SqlDataReader rdr = cmd.ExecuteReader();
                bool exists = rdr.HasRows;
                rdr.Close();
                return exists;
            }
        }

        /// <summary>
        /// Finds any body item with the given guid and reports its name and the pod file that holds
        /// it, or returns null when none exists.
        /// </summary>
        public DocletPod GetFirstDocletPod(string guid)
        {
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();

                SqlCommand cmd = conn.CreateCommand();
                // The join pairs each body item with its parent pod through parent equals the
                // pod's Id; TOP(1) picks an arbitrary match when several share the guid.
                cmd.CommandText =
                        "SELECT TOP(1)" +
                        $"   {FULL_BODY_ITEM_NAME} AS docletName," +
                        $"   {FULL_POD_FILE_PATH} AS podFilePath," +
                        $"   {FULL_POD_FILE_NAME} AS podFileName" +
                        $" FROM {BODY_ITEMS_TABLE}, {PODS_TABLE}" +
                        $" WHERE {FULL_BODY_ITEM_PARENT}={FULL_POD_FILE_ID}" +
                        $" AND {FULL_BODY_ITEM_GUID}={PARAM_BODY_ITEM_GUID}";
                SetParam(cmd, PARAM_BODY_ITEM_GUID, System.Data.SqlDbType.NVarChar, guid);
                SqlDataReader rdr = cmd.ExecuteReader();
                if (!rdr.Read())
                    return null;

                DocletPod ret = new DocletPod()
                {
                    DocletName = (string)rdr["docletName"],
                    FileName = (string)rdr["podFileName"],
                    FilePath = (string)rdr["podFilePath"]
                };
                return ret;
            }
        }

        /// <summary>
        /// Lists entries on a caller's open connection; the connection must stay open for every
        /// nested lookup, including the permission loading at the end.
        /// </summary>
        public IEnumerable<PodFile> getPodFiles(string path, bool deep, SqlConnection conn, bool purify = true)
        {
            var ret = new List<PodFile>();
            SqlCommand cmd = conn.CreateCommand();
            // A non-empty path lists only entries directly in that folder, while an empty path
            // lists every entry at every depth.
            if (path.Length > 0)
            {
                cmd.CommandText = $"SELECT * FROM {PODS_TABLE} WHERE {PATH}={PARAM_POD_PATH} ORDER BY {NAME};";
                cmd.Parameters.Add(PARAM_POD_PATH, System.Data.SqlDbType.NVarChar);
                cmd.Parameters[PARAM_POD_PATH].Value = path;
            }
            else
            {
                cmd.CommandText = $"SELECT * FROM {PODS_TABLE} ORDER BY {NAME};";
            }

            SqlDataReader rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                PodFile p = readPodFile(rdr);
                ret.Add(p);
            }
            rdr.Close();

            // Datasources and variables load before body items because getBodyItems resolves its
            // links by their ids; templates need the body items' guids, so they come last.
            if (deep)
            {
                foreach (PodFile p in ret)
                {
                    getDatasources(conn, p);
                    getVariables(conn, p);
                    getBodyItems(conn, p);
                    getAssociatedTemplates(conn, p.BodyItems, p);
                    // Purify only runs on the deep branch here, unlike getPodFile, which purifies
                    // whether or not it is deep.
                    if (purify)
                    {
                        p.Purify();
                    }
                }
            }

            // Permissions are attached to every entry after purification, so they are present in
            // both shallow and deep results.
            foreach (PodFile file in ret)
            {
                populatePod(file, conn);
            }

            return ret;
        }

        /// <summary>
        /// A null path becomes "", which returns every entry in the database rather than only root
        /// entries.
        /// </summary>
        public IEnumerable<PodFile> getPodFiles(string path, bool deep, bool purify = true)
        {
            if (path == null)
                path = "";
            IEnumerable<PodFile> ret;
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                ret = getPodFiles(path, deep, conn, purify);
                conn.Close();
            }
            return ret;
        }

        /// <summary>
        /// Returns one page of entries directly in a folder, directories first and then by name,
        /// plus the folder's total count. pageSize must be non-zero because PageNum divides by it.
        /// </summary>
        public PagedResult<PodFile> getPodFilesPaged(string path, bool deep, int pageSize, int startIndex, bool purify = true)
        {
            if (path == null)
                path = "";

            SqlDataReader rdr;
            PagedResult<PodFile> pr = new PagedResult<PodFile>();
            pr.PageSize = pageSize;
            var data = new List<PodFile>();
            pr.Data = data;

            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                // For startIndex 20 and pageSize 10, end is 31, so the filter RowNum > 20 AND
                // RowNum < 31 keeps rows 21 to 30, which is exactly ten rows.
                int end = startIndex + pageSize + 1;

                // Unlike getPodFiles, an empty path here is compared by equality, so it counts and
                // pages only entries at the root.
                cmd.CommandText = $"SELECT COUNT(*) AS Rows FROM {PODS_TABLE} WHERE {PATH}={PARAM_POD_PATH}";
                cmd.Parameters.Add(PARAM_POD_PATH, System.Data.SqlDbType.NVarChar);
                cmd.Parameters[PARAM_POD_PATH].Value = path;
                rdr = cmd.ExecuteReader();
                int numItems = 0;
                while (rdr.Read())
                {
                    numItems = (int)rdr["Rows"];
                }
                pr.TotalNumItems = numItems;
                // Integer division gives a zero-based page number. startIndex 20 with pageSize 10
                // gives page 2; a startIndex that is not a multiple rounds down.
                pr.PageNum = startIndex / pageSize;
                rdr.Close();

                cmd = conn.CreateCommand();
                // ROW_NUMBER starts at 1, so the page is the rows after startIndex. The same ordering must stay in both the numbering and
                // any other query that pages this data, or pages will overlap or skip.
                cmd.CommandText = $"SELECT * FROM (SELECT ROW_NUMBER() OVER (ORDER BY {IS_DIRECTORY} DESC, {NAME}) AS RowNum, * FROM {PODS_TABLE} WHERE {PATH}={PARAM_POD_PATH}) AS RowConstrainedResult WHERE RowNum > @RowStart AND RowNum < @RowEnd ORDER BY RowNum;";
                cmd.Parameters.Add(PARAM_POD_PATH, System.Data.SqlDbType.NVarChar);
                cmd.Parameters[PARAM_POD_PATH].Value = path;
                cmd.Parameters.Add("@RowStart", System.Data.SqlDbType.Int);
                cmd.Parameters["@RowStart"].Value = startIndex;
                cmd.Parameters.Add("@RowEnd", System.Data.SqlDbType.Int);
                cmd.Parameters["@RowEnd"].Value = end;
                rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    PodFile p = readPodFile(rdr);
                    data.Add(p);
                }
                rdr.Close();

                if (deep)
                {
                    foreach (PodFile p in data)
                    {
                        getDatasources(conn, p);
                        getVariables(conn, p);
                        getBodyItems(conn, p);
                        getAssociatedTemplates(conn, p.BodyItems, p);
                        if (purify)
                        {
                            p.Purify();
                        }
                    }
                }

                foreach (PodFile n in data)
                {
                    populatePod(n, conn);
                }

                conn.Close();
            }
            return pr;
        }

        /// <summary>
        /// Loads one entry by id on the caller's connection and returns null when no row has that
        /// id.
        /// </summary>
        public PodFile getPodFile(int id, bool deep,SqlConnection conn, bool purify = false)
        {
            PodFile p;
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = $"SELECT * FROM {PODS_TABLE} WHERE + {POD_ID}={PARAM_POD_ID};";
                cmd.Parameters.Add(PARAM_POD_ID, System.Data.SqlDbType.Int);
                cmd.Parameters[PARAM_POD_ID].Value = id;
                SqlDataReader rdr = cmd.ExecuteReader();
                // HasRows is checked after Read, so an empty result is detected without touching
                // any column.
                rdr.Read();

                if (!rdr.HasRows)
                {
                    rdr.Close();
                    return null;
                }

                p = readPodFile(rdr);
                rdr.Close();
                // The same order as getPodFiles: datasources and variables first so
                // getBodyItemRelations can map link ids, then body items, then the templates found
                // through body item guids.
                if (deep)
                {
                    getDatasources(conn, p);
                    getVariables(conn, p);
                    getBodyItems(conn, p);
                    getAssociatedTemplates(conn, p.BodyItems, p);
                }

                // Purify here does not depend on deep, so a shallow read is purified too when
                // asked.
                if (purify)
                {
                    p.Purify();
                }

                populatePod(p, conn);
            return p;
        }
        /// <summary>
        /// Opens a connection only for this lookup; deep loading and permission lookups all run on
        /// it before it closes.
        /// </summary>
        public PodFile getPodFile(int id, bool deep, bool purify = false)
        {
            PodFile p;
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();

                p = getPodFile(id, deep, conn, purify);
                conn.Close();
            }
            return p;
        }
        /// <summary>
        /// Finds the folder entry that a path points to, with its permissions, or returns null. The
        /// path is expected to end in '/', as stored paths do.
        /// </summary>
        public PodFile getPodFolderByPath(string path, SqlConnection conn)
        {
            if (path != null)
            {
                // "%20" sequences are turned back into spaces so that URL-encoded paths match
                // stored names.
                path = path.Replace("%20", " ");
            }
            if (path == null || path.Length == 0)
                return null;


            // The name is the segment before the trailing slash, and the folder part is everything
            // before its last occurrence. For "reports/q1/", the tokens are "reports", "q1" and
            // "", so the name is "q1" and the enclosing folder is "reports/".
            string[] tokens = path.Split('/');
            string name = tokens[tokens.Length - 2];
            string enclosingFolder = path.Substring(0, path.LastIndexOf(name));

            SqlCommand cmd = conn.CreateCommand();
            if (path.Length > 0)
            {
                cmd.CommandText = $"SELECT * FROM {PODS_TABLE} WHERE {PATH}={PARAM_POD_PATH} AND {NAME}={PARAM_POD_NAME};";
                cmd.Parameters.Add(PARAM_POD_PATH, System.Data.SqlDbType.NVarChar);
                cmd.Parameters[PARAM_POD_PATH].Value = enclosingFolder;
                cmd.Parameters.Add(PARAM_POD_NAME, System.Data.SqlDbType.NVarChar);
                cmd.Parameters[PARAM_POD_NAME].Value = name;
            }

            SqlDataReader rdr = cmd.ExecuteReader();

            PodFile p = null;
            if (rdr.Read())
            {
                p = readPodFile(rdr);
            }
            rdr.Close();

            if (p != null)
            {
                // Permissions are only loaded when a folder was found, since populatePod needs its
                // id.
                populatePod(p, conn);
            }

            return p;

        }

        /// <summary>
        /// Opens a connection only for this lookup and returns the same result as the overload
        /// above.
        /// </summary>
        public PodFile getPodFolderByPath(string path)
        {
            PodFile p = null;
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                p = getPodFolderByPath(path, conn);
                conn.Close();

            }
            return p;

        }

        /// <summary>
        /// Replaces p.Datasources with every datasource row whose parent is p's id, an empty list
        /// when there are none.
        /// </summary>
        private void getDatasources(SqlConnection conn, PodFile p)
        {
            SqlCommand cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT * FROM {DATASOURCES_TABLE} WHERE + {DATASOURCE_POD_PARENT}={PARAM_DATASOURCE_POD_PARENT};";
            cmd.Parameters.Add(PARAM_DATASOURCE_POD_PARENT, System.Data.SqlDbType.Int);
            cmd.Parameters[PARAM_DATASOURCE_POD_PARENT].Value = p.Id;
            SqlDataReader rdr = cmd.ExecuteReader();
            var datasources = new List<Datasource>();
            while (rdr.Read())
            {
                Datasource ds = new Datasource();
                ds.Id = (int)rdr[DATASOURCE_ID];
                // Id and name are cast directly, so a NULL in either column throws; every other
                // column is read only when it is not DBNull.
                ds.Name = (string)rdr[DATASOURCE_NAME];
                if (rdr[DATASOURCE_CONNECTION_STRING] != null && rdr[DATASOURCE_CONNECTION_STRING] != DBNull.Value)
                {
                    ds.ConnectionString = (string)rdr[DATASOURCE_CONNECTION_STRING];
                }

                if (rdr[DATASOURCE_REFERENCE] != null && rdr[DATASOURCE_REFERENCE] != DBNull.Value)
                {
                    ds.Uri = (string)rdr[DATASOURCE_REFERENCE];
                }                

                if (rdr[DATASOURCE_TYPE] != null && rdr[DATASOURCE_TYPE] != DBNull.Value)
                {
                    ds.Type = (string)rdr[DATASOURCE_TYPE];
                }

                if (rdr[DATASOURCE_CLASS] != null && rdr[DATASOURCE_CLASS] != DBNull.Value)
                {
                    ds.ClassName = (string)rdr[DATASOURCE_CLASS];
                }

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

                // The indexer returns DBNull.Value for SQL NULL, so this single comparison covers
                // an empty token column.
                object salesforceToken = rdr[DATASOURCE_SALESFORCE_TOKEN];
                ds.SalesforceToken = (salesforceToken == DBNull.Value ? null : (string)salesforceToken);

                datasources.Add(ds);
            }
            rdr.Close();
            p.Datasources = datasources;
        }

        /// <summary>
        /// Replaces p.Variables with every variable row of the pod; type, value and required are
        /// cast directly, so none may be NULL.
        /// </summary>
        private void getVariables(SqlConnection conn, PodFile p)
        {
            SqlCommand cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT * FROM {VARIABLES_TABLE} WHERE + {VARIABLE_POD_PARENT}={PARAM_VARIABLE_POD_PARENT};";
            cmd.Parameters.Add(PARAM_VARIABLE_POD_PARENT, System.Data.SqlDbType.Int);
            cmd.Parameters[PARAM_VARIABLE_POD_PARENT].Value = p.Id;
            SqlDataReader rdr = cmd.ExecuteReader();
            var variables = new List<ReportVariable>();
            while (rdr.Read())
            {
                ReportVariable v = new ReportVariable();
                v.Id = (int)rdr[VARIABLE_ID];
                v.Name = (string)rdr[VARIABLE_NAME];
                // The stored integer is the enum value written by addVariables and is turned back
                // into a type by setTypeFromInt.
                int type = (int)rdr[VARIABLE_TYPE];
                v.setTypeFromInt(type);
                v.Value = (string)rdr[VARIABLE_VALUE];
                v.Required = (bool)rdr[VARIABLE_REQUIRED];
                variables.Add(v);
            }
            rdr.Close();
            p.Variables = variables;
        }

        /// <summary>
        /// Replaces p.BodyItems with the pod's body item rows and then attaches each item's
        /// variables and datasources.
        /// </summary>
        private void getBodyItems(SqlConnection conn, PodFile p)
        {
            SqlCommand cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT * FROM {BODY_ITEMS_TABLE} WHERE + {BODY_ITEM_PARENT}={PARAM_BODY_ITEM_PARENT};";
            cmd.Parameters.Add(PARAM_BODY_ITEM_PARENT, System.Data.SqlDbType.Int);
            cmd.Parameters[PARAM_BODY_ITEM_PARENT].Value = p.Id;
            SqlDataReader rdr = cmd.ExecuteReader();
            var bodyItems = new List<Doclet>();
            while (rdr.Read())
            {
                Doclet b = new Doclet();
                b.Id = (int)rdr[BODY_ITEM_ID];
                b.Name = (string)rdr[BODY_ITEM_NAME];
                b.Type = (string)rdr[BODY_ITEM_TYPE];
                b.ParentPodFileId = (int)rdr[BODY_ITEM_PARENT];
                b.Guid = (string)rdr[BODY_ITEM_GUID];
                bodyItems.Add(b);
            }
            rdr.Close();
            p.BodyItems = bodyItems;

            // getBodyItemRelations loops over p.Variables and p.Datasources, so both must already
            // be loaded, as the deep readers do by calling getDatasources and getVariables first.
            getBodyItemRelations(conn, p);

        }

        /// <summary>
        /// Rebuilds each body item's variable and datasource lists from the link tables, using the
        /// pod's already loaded objects so that shared entries are the same instances.
        /// </summary>
        private void getBodyItemRelations(SqlConnection conn, PodFile p)
        {

            // Keyed by database id, as the link rows store ids; ids are primary keys, so Add sees
            // no repeats here.
            Dictionary<int, ReportVariable> variables = new Dictionary<int, ReportVariable>();
            foreach (ReportVariable var in p.Variables)
            {
                variables.Add(var.Id, var);
            }

            Dictionary<int, Datasource> datasources = new Dictionary<int, Datasource>();
            foreach (Datasource ds in p.Datasources)
            {
                datasources.Add(ds.Id, ds);
            }

            // One command is reused with a new parameter value per body item, which means one
            // query per item for each link table, each reader closed before the next runs.
            SqlCommand cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT * FROM {BODY_ITEM_VARIABLE_TABLE} WHERE {BODY_ITEM_VARIABLE_BODY_ITEM_ID}={PARAM_BODY_ITEM_VARIABLE_BODY_ITEM_ID};";
            cmd.Parameters.Add(PARAM_BODY_ITEM_VARIABLE_BODY_ITEM_ID, System.Data.SqlDbType.Int);
            foreach (Doclet bodyItem in p.BodyItems)
            {
                IList<ReportVariable> bodyItemVariables = new List<ReportVariable>();

                cmd.Parameters[PARAM_BODY_ITEM_VARIABLE_BODY_ITEM_ID].Value = bodyItem.Id;
                SqlDataReader rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    int varId = (int)rdr[BODY_ITEM_VARIABLE_VARIABLE_ID];
                    // Link rows pointing at ids outside this pod's loaded variables are ignored.
                    if (variables.Keys.Contains(varId))
                    {
                        bodyItemVariables.Add(variables[varId]);
                    }
                }
                rdr.Close();
                bodyItem.Variables = bodyItemVariables;
            }

            cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT * FROM {BODY_ITEM_DATASOURCE_TABLE} WHERE {BODY_ITEM_DATASOURCE_BODY_ITEM_ID}={PARAM_BODY_ITEM_DATASOURCE_BODY_ITEM_ID};";
            cmd.Parameters.Add(PARAM_BODY_ITEM_DATASOURCE_BODY_ITEM_ID, System.Data.SqlDbType.Int);
            foreach (Doclet bodyItem in p.BodyItems)
            {
                IList<Datasource> bodyItemDatasources = new List<Datasource>();
                cmd.Parameters[PARAM_BODY_ITEM_DATASOURCE_BODY_ITEM_ID].Value = bodyItem.Id;
                SqlDataReader rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    int dsId = (int)rdr[BODY_ITEM_DATASOURCE_DATASOURCE_ID];
                    if (datasources.Keys.Contains(dsId))
                    {
                        bodyItemDatasources.Add(datasources[dsId]);
                    }
                }
                rdr.Close();
                bodyItem.Datasources = bodyItemDatasources;
            }
        }

        /// <summary>
        /// Collects into a set the templates tied to any of the given body items through their guid
        /// in the TemplatePod table, and stores the set on p.
        /// </summary>
        private void getAssociatedTemplates(SqlConnection conn, IList<Doclet> bodyItems, PodFile p)
        {
            ISet<Template> associatedTemplates = new HashSet<Template>();
            foreach (var bodyItem in bodyItems)
            {
                string guid = bodyItem.Guid;
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = $"Select * FROM {TEMPLATE_POD_TABLE} WHERE {TEMPLATE_POD_GUID} = {PARAM_TEMPLATE_POD_GUID};";
                cmd.Parameters.Add(PARAM_TEMPLATE_POD_GUID, System.Data.SqlDbType.NVarChar);
                cmd.Parameters[PARAM_TEMPLATE_POD_GUID].Value = guid;
                SqlDataReader rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    int associatedTemplateId = (int)rdr[TEMPLATE_POD_TEMPLATE_ID];
                    // Each matching row costs a separate lookup through TemplateMgr, issued while
                    // this reader is still open.
                    Template associatedTemplate = TemplateMgr.Instance.getTemplate(associatedTemplateId, false, false);
                    associatedTemplates.Add(associatedTemplate);
                }
                rdr.Close();
            }
            p.AssociatedTemplates = associatedTemplates;
        }

        /// <summary>
        /// Maps the current row of a pods-table reader to a PodFile without moving the reader; the
        /// caller must already have called Read.
        /// </summary>
        private PodFile readPodFile(SqlDataReader rdr)
        {
            PodFile p = new PodFile();
            p.Id = (int)rdr[POD_ID];
            p.Path = (string)rdr[PATH];
            p.Created = (DateTime)rdr[CREATED];
            p.Modified = (DateTime)rdr[MODIFIED];
            p.IsDirectory = (bool)rdr[IS_DIRECTORY];
            p.HasLocalRefs = (bool)rdr[HAS_LOCAL_REFS];
            p.isPrivate = (bool)rdr[IS_PRIVATE];
            p.isSeparate = (bool)rdr[IS_SEPARATE];

            // Only name, owner and modifiedBy are checked for NULL and left unset when empty; the
            // other columns are cast directly and must hold values.
            if (rdr[NAME] != null && rdr[NAME] != System.DBNull.Value)
            {
                p.Name = (string)rdr[NAME];
            }
            if (rdr[OWNER_ID] != null && rdr[OWNER_ID] != System.DBNull.Value)
            {
                p.OwnerId = (string)rdr[OWNER_ID];
            }
            if (rdr[MODIFIED_BY] != null && rdr[MODIFIED_BY] != System.DBNull.Value)
            {
                p.ModifiedBy = (string)rdr[MODIFIED_BY];
            }

            return p;
        }

        /// <summary>
        /// Deletes a folder entry only if no entry lists it as its enclosing path. Nested entries
        /// need not be checked, because any of them implies a direct child.
        /// </summary>
        public async Task deleteDirectory(int id)
        {
            PodFile dir = getPodFile(id, false, false);
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();

                //Make sure its empty before trying to delete it
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = $"SELECT TOP(1) * FROM {PODS_TABLE} WHERE {PATH}={PARAM_POD_PATH}";
                cmd.Parameters.Add(PARAM_POD_PATH, System.Data.SqlDbType.NVarChar);
                // A folder named "b" stored at path "a/" has children whose path is "a/b/", which
                // is what this query looks for.
                cmd.Parameters[PARAM_POD_PATH].Value = dir.Path + dir.Name + "/";
                SqlDataReader rdr = await cmd.ExecuteReaderAsync();
                bool empty = !rdr.HasRows;
                rdr.Close();

                // A non-empty folder raises InvalidOperationException and nothing is deleted.
                if (!empty)
                    throw new InvalidOperationException("Could not delete directory: directory is not empty");

                cmd = conn.CreateCommand();
                cmd.CommandText = $"DELETE FROM {PODS_TABLE} WHERE {POD_ID}={PARAM_POD_ID};";
                cmd.Parameters.Add(PARAM_POD_ID, System.Data.SqlDbType.Int);
                cmd.Parameters[PARAM_POD_ID].Value = id;
                await cmd.ExecuteNonQueryAsync();
                conn.Close();
            }
        }

        /// <summary>
        /// Deletes only the pods-table row with this id; the variable, datasource and body item
        /// rows that ClearPodFileMetadata removes are not touched here.
        /// </summary>
        public void deletePodFile(int id)
        {
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = $"DELETE FROM {PODS_TABLE} WHERE {POD_ID}={PARAM_POD_ID};";
                cmd.Parameters.Add(PARAM_POD_ID, System.Data.SqlDbType.Int);
                cmd.Parameters[PARAM_POD_ID].Value = id;
                cmd.ExecuteNonQuery();

                conn.Close();
            }
        }

        /// <summary>
        /// Deletes every row in the pods table, files and folders alike, with no filter.
        /// </summary>
        public void deleteAllPodFiles()
        {
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = $"DELETE FROM {PODS_TABLE};";
                cmd.ExecuteNonQuery();

                conn.Close();
            }
        }

        /// <summary>
        /// Adds or removes the id from the processing set under the same lock that checkPodFile
        /// takes; removing an id that is not present does nothing.
        /// </summary>
        public void setPodFilesProcessing(int id, bool isProcessing)
        {
            lock (processingPodFiles)
            {
                if (isProcessing)
                {
                    processingPodFiles.Add(id);
                }
                else
                {
                    if (processingPodFiles.Contains(id))
                    {
                        processingPodFiles.Remove(id);
                    }
                }
            }
        }

        /// <summary>
        /// Returns each distinct stored path once; duplicate paths from many entries collapse in
        /// the set.
        /// </summary>
        public IEnumerable<string> getPodPaths()
        {
            ISet<string> paths = new HashSet<string>();
            string sql = $"SELECT {PATH} FROM {PODS_TABLE} ORDER BY {PATH};";
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                SqlDataReader rdr = cmd.ExecuteReader();
                while (rdr.Read())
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
        /// Update the permission object of a given POD.
        /// </summary>
        public void updatePodPermissions(WrappedPermission permissionUpdate)
        {
            using (SqlConnection conn = new SqlConnection(connStr()))
            {
                conn.Open();
                // The id arrives as text and is parsed with int.Parse, so a non-numeric id throws
                // before anything is written.
                PodFile p = getPodFile(int.Parse(permissionUpdate.Id), false, conn, false);

                if (p.IsDirectory)
                {
                    updatePodFolder(permissionUpdate, p,conn);
                }
                else
                {
                    updatePodPermissions(permissionUpdate, p,conn);
                }

                // After the write, each group in the update is filled in from Active Directory or
                // from the database, as configured, so the caller's object comes back with full
                // group details.
                bool useAD = ConfigManager.Instance.UseAD;
                foreach (Permissions perm in permissionUpdate.Permissions)
                {
                    if (perm.Group != null)
                    {
                        if (useAD)
                        {
                            GroupMgr.Instance.populateAdGroup(perm.Group);
                        }
                        else
                        {
                            GroupMgr.Instance.populateGroup(perm.Group, conn);
                        }
                    }
                }

                conn.Close();
            }
        }

        /// <summary>
        /// Writes a folder's permissions and then pushes them down through its subtree, depth
        /// first.
        /// </summary>
        public void updatePodFolder(WrappedPermission permissionUpdate, PodFile podFile, SqlConnection conn)
        {
            updatePodPermissions(permissionUpdate, podFile, conn);
            //Update all doclets inside the directory that do not have permission overrides. Propagate permissions recursively down the file tree
            var result = getPodFiles(podFile.Path + podFile.Name + "/", false, conn);
            // The children are the entries whose path is the folder's path plus name plus '/'. The
            // folder is written before them because each child re-reads it from the database.
            foreach (PodFile p in result)
            {
                // A child marked separate keeps its own permissions, and its whole subtree is
                // skipped too, since the recursion never enters it.
                if(!p.isSeparate)
                {
                    // Each child gets its own copy with isSeparate cleared, so
                    // updatePodPermissions takes the permissions and privacy of the child's
                    // enclosing folder, which was just written.
                    WrappedPermission propagatedPermission = new WrappedPermission(permissionUpdate);
                    propagatedPermission.isSeparate = false;
                    propagatedPermission.Id = p.Id.ToString();
                    if (p.IsDirectory)
                    {            
                        updatePodFolder(propagatedPermission, p, conn);
                    }
                    else
                    {
                        updatePodPermissions(propagatedPermission, p, conn);
                    }
                }

            }

        }

        /// <summary>
        /// Replaces all permission rows of one entry and sets its isPrivate and isSeparate flags,
        /// in one batch on the caller's connection.
        /// </summary>
        public void updatePodPermissions(WrappedPermission permissionUpdate, PodFile pod, SqlConnection conn)
        {
   
            //If isSeparate is set, keep separate. Otherwise take the permissions of the enclosing folder
            if(!permissionUpdate.isSeparate)
            {
                // An entry that is not separate takes over its enclosing folder's list and
                // privacy. At the root there is no folder, so the entry becomes public with an
                // empty list.
                PodFile p = getPodFolderByPath(pod.Path, conn);
                if (p != null)
                {
                    permissionUpdate.Permissions = p.Permissions;
                    permissionUpdate.isPrivate = p.isPrivate;
                }
                else
                {
                    permissionUpdate.Permissions = new Permissions[0];
                    permissionUpdate.isPrivate = false;
                }
            }

            SqlCommand cmd = conn.CreateCommand();
            int count = 0;

            // Old rows are deleted and the flags updated in the same command text that the inserts
            // are appended to, so one ExecuteNonQuery runs them all in order.
            cmd.CommandText = $"DELETE FROM {POD_PERMISSION_TABLE} WHERE {POD_PERM_ID} = {PARAM_POD_PERM_ID}; ";
            cmd.Parameters.Add(PARAM_POD_PERM_ID, System.Data.SqlDbType.Int);
            cmd.Parameters[PARAM_POD_PERM_ID].Value = permissionUpdate.Id;

            cmd.CommandText += $"UPDATE {PODS_TABLE} SET {IS_PRIVATE} = {PARAM_IS_PRIVATE}, {IS_SEPARATE} = {PARAM_IS_SEPARATE} WHERE {POD_ID} = {PARAM_POD_ID};";
            cmd.Parameters.Add(PARAM_IS_PRIVATE, System.Data.SqlDbType.Bit);
            cmd.Parameters[PARAM_IS_PRIVATE].Value = permissionUpdate.isPrivate;
            cmd.Parameters.Add(PARAM_IS_SEPARATE, System.Data.SqlDbType.Bit);
            cmd.Parameters[PARAM_IS_SEPARATE].Value = permissionUpdate.isSeparate;
            cmd.Parameters.Add(PARAM_POD_ID, System.Data.SqlDbType.Int);
            cmd.Parameters[PARAM_POD_ID].Value = permissionUpdate.Id;

            if (permissionUpdate.isPrivate)
            {
                foreach (Permissions p in permissionUpdate.Permissions)
                {
                    // A permission with a group is stored against GroupId, and otherwise against
                    // UserId using its user.
                    string fieldName = p.Group == null ? USER_ID : GROUP_ID;
                    string paramName = "@" + fieldName;

                    string ownerId = p.Group == null ? p.User.Id : p.Group.Id;

                    // Each insert gets parameters numbered by count, so they do not clash within
                    // the batch. Two permissions bind @PodId0, @UserId0 or @GroupId0, @isRead0 and
                    // @isWrite0, then the same names ending in 1.
                    cmd.CommandText += $"INSERT INTO {POD_PERMISSION_TABLE} " +
                                $"({POD_PERM_ID},{fieldName},{READ},{WRITE})" +
                                $" VALUES " +
                                $"({PARAM_POD_PERM_ID}{count},{paramName}{count},{PARAM_READ}{count},{PARAM_WRITE}{count}); ";

                    cmd.Parameters.Add(PARAM_POD_PERM_ID + count, System.Data.SqlDbType.Int);
                    cmd.Parameters[PARAM_POD_PERM_ID + count].Value = permissionUpdate.Id;
                    cmd.Parameters.Add(paramName + count, System.Data.SqlDbType.NVarChar);
                    cmd.Parameters[paramName + count].Value = ownerId;
                    cmd.Parameters.Add(PARAM_READ + count, System.Data.SqlDbType.Bit);
                    cmd.Parameters[PARAM_READ + count].Value = p.Read;
                    cmd.Parameters.Add(PARAM_WRITE + count, System.Data.SqlDbType.Bit);
                    cmd.Parameters[PARAM_WRITE + count].Value = p.Write;
                    count++;
                }
            }
            else
            {
                //Ensures that a doclet that is changed from private to public will contain an empty permission list in the JavaScript object
                permissionUpdate.Permissions = new Permissions[0];
            }

            // A public entry runs only the delete and the update, so it is left with no permission
            // rows.
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Loads the entry's permission rows, then swaps each placeholder group or user for the
        /// full object, and stores the result as an array on pod.
        /// </summary>
        private void populatePod(PodFile pod, SqlConnection conn)
        {
            SqlCommand cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT * FROM {POD_PERMISSION_TABLE} WHERE {POD_PERM_ID}={PARAM_POD_PERM_ID};";
            cmd.Parameters.Add(PARAM_POD_PERM_ID, System.Data.SqlDbType.Int);
            cmd.Parameters[PARAM_POD_PERM_ID].Value = pod.Id;
            SqlDataReader rdr = cmd.ExecuteReader();
            List<Permissions> permissionList = new List<Permissions>();

            while (rdr.Read())
            {
                Permissions p = readPermissions(conn, rdr);
                permissionList.Add(p);
            }

            rdr.Close();

            // The group and user lookups reuse conn, so they run only after the permission reader
            // is closed.
            foreach (Permissions p in permissionList)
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

            pod.Permissions = permissionList.ToArray();
        }

        /// <summary>
        /// Reads one permission row, leaving a group or user holding only its id for populatePod to
        /// fill in.
        /// </summary>
        private Permissions readPermissions(SqlConnection conn, SqlDataReader rdr)
        {
            Permissions p = new Permissions();
            // This is the Id column of the permission row itself, not the pod id, as the constant
            // shares the name with the pods table's key.
            p.Id = (int)rdr[POD_ID];

            p.Read = (bool)rdr[READ];
            p.Write = (bool)rdr[WRITE];

            string groupId = null;
            if (!(rdr[GROUP_ID] is DBNull))
            {
                groupId = (string)rdr[GROUP_ID];
            }

            string userId = null;
            if (!(rdr[USER_ID] is DBNull))
            {
                userId = (string)rdr[USER_ID];
            }

            // When both columns hold values, the group is kept and the user is ignored, matching
            // the single column written in updatePodPermissions.
            if (groupId != null)
            {
                p.Group = new GroupModel()
                {
                    Id = groupId
                };
            }
            else if (userId != null)
            {
                p.User = new UserReturnModel()
                {
                    Id= userId
                };
            }

            return p;
        }

    }
}
