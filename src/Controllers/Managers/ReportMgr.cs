/*
 * Keeps a record of generated reports in the RunReport table and serves those records back. One
 * shared instance runs templates through ReportGenerator and writes one row per run, holding the
 * owner, format, schedule flag and any error as camel-case JSON. Rows are read back singly by
 * guid, all at once, or as a newest-first page, and the multi-row reads then attach the template's
 * permissions on the same connection. Deleting a run removes its generated file and row, then
 * clears the template's permission rows once neither runs nor the template remain. Separate
 * helpers fill the selectable values of template variables by loading each template file's
 * data-source profiles.
 */
using System;
using System.IO;
using System.Data.SqlClient;
using log4net;
using net.windward.api.csharp;
using obviLor.Models;
using obviLor.BusinessLogic;
using WindwardArrow.net.windward.arrow.tools;
using WindwardArrow.net.windward.arrow.schedule;
using WindwardArrow.net.windward.arrow.businessintelligence;
using WindwardArrow.net.windward.arrow.datasource;
using System.Collections.Generic;
using System.Data;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Web.Http;
using Report = obviLor.Models.Report;

namespace obviLor.Controllers.Managers
{
    /// <summary>
    /// Derives from DbMgr, which supplies connStr(). The private constructor means callers reach
    /// the one instance through Instance, and every method opens and closes its own SqlConnection.
    /// </summary>
    public sealed class ReportMgr : DbMgr
    {
        /// <summary>
        /// RunReport column names, each paired with the @ parameter name used for it in the INSERT
        /// of recordReportRun and in the guid lookups and deletes.
        /// </summary>
        private const String RUN_REPORT_TABLE = "RunReport";
        private const String RUN_REPORT_ID = "Id";
        private const String PARAM_RUN_REPORT_ID = "@Id";
        private const String RUN_REPORT_NAME = "Name";
        private const String PARAM_RUN_REPORT_NAME = "@Name";
        private const String RUN_REPORT_GUID = "Guid";
        private const String PARAM_RUN_REPORT_GUID = "@Guid";
        private const String RUN_REPORT_TEMPLATE_ID = "TemplateId";
        private const String PARAM_RUN_REPORT_TEMPLATE_ID = "@TemplateId";
        // use "Created" column for timestamp since timestamp is a protected type name
        private const String RUN_REPORT_TIMESTAMP = "Created";
        private const String PARAM_RUN_REPORT_TIMESTAMP = "@Created";
        private const String RUN_REPORT_OWNER = "Owner";
        private const String PARAM_RUN_REPORT_OWNER = "@Owner";
        private const String RUN_REPORT_OUTPUT_FORMAT = "OutputFormat";
        private const String PARAM_RUN_REPORT_OUTPUT_FORMAT = "@OutputFormat";
        private const String RUN_REPORT_SCHEDULED = "Scheduled";
        private const String PARAM_RUN_REPORT_SCHEDULED = "@Scheduled";
        private const String RUN_REPORT_ERROR = "Error";
        private const String PARAM_RUN_REPORT_ERROR = "@Error";
        
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(ReportMgr));
        /// <summary>
        /// Besides backing Instance, this object is the lock that recordReportRun holds while
        /// running its insert batch.
        /// </summary>
        private static ReportMgr _instance = new ReportMgr();

        /// <summary>
        /// TemplatePermissions columns read by readPermissions. TemplateId is the key that ties
        /// these rows, and the WrappedPermissions rows below, to a template.
        /// </summary>
        private const String TEMPLATES_PERMISSIONS_TABLE = "TemplatePermissions";
        private const String ID = "ID";
        private const String PARAM_ID = "@ID";
        private const String TEMPLATE_PERM_ID = "TemplateId"; // foreign key constant
        private const String PARAM_TEMPLATE_PERM_ID = "@TemplateId";
        private const String USER_ID = "UserId";
        private const String PARAM_USER_ID = "@UserId";
        private const String GROUP_ID = "GroupId";
        private const String PARAM_GROUP_ID = "@GroupId";
        private const String READ = "isRead";
        private const String PARAM_READ = "@isRead";
        private const String WRITE = "isWrite";
        private const String PARAM_WRITE = "@isWrite";
        private const String RUN = "isRun";
        private const String PARAM_RUN = "@isRun";
        private const String SCHEDULE = "isSchedule";
        private const String PARAM_SCHEDULE = "@isSchedule";
        private const String READ_GEN_REPORT = "isReadGenReport";
        private const String PARAM_READ_GEN_REPORT = "@isReadGenReport";

        /// <summary>
        /// WrappedPermissions carries the per-template isPrivate flag. The Templates Id is only
        /// counted by deleteReport to see whether the template still exists.
        /// </summary>
        private const string TEMPLATES_WRAPPED_PERMISSIONS_TABLE = "WrappedPermissions";
        private const String IS_PRIVATE = "isPrivate";
        private const String PARAM_IS_PRIVATE = "@isPrivate";
        private const String TEMPLATES_TABLE = "Templates";
        private const String TEMPLATE_ID = "Id";
        private const String PARAM_TEMPLATE_ID = "@Id";

        /// <summary>
        /// Output format written into options by runReport when the caller gave none.
        /// </summary>
        private const String DEFAULT_FORMAT = "docx";

        public static ReportMgr Instance
        {
            get { return _instance; }
        }
      
        private ReportMgr ()
		{
		}

        /// <summary>
        /// For each option set, loads its template record, opens the uploaded template file and
        /// reads its metrics. For every template variable it then fetches up to 10000 values from
        /// the template's data sources and stores their texts as PossibleVals on the same-named
        /// entry in opt.variables. Templates whose metrics carry no AutoTagData are skipped.
        /// </summary>
        public void populateReportSelectVals( ReportOptions[] options )
        {
            foreach ( ReportOptions opt in options )
            {
                Models.Template t = TemplateMgr.Instance.getTemplate( opt.TemplateId, true, false );
                // HttpContext.Current is only set while a web request is being served, so this
                // method must be called from a request thread.
                String path = HttpContext.Current.Server.MapPath( AppUtil.composeFilePath(
                    AppConstants.TemplateUploadDir, t.Path, t.Name ) );
                FileInfo fi = new FileInfo( path );
                // FileMode.Open requires the file to exist. The continue below still leaves
                // through the using block, so the stream is disposed for skipped templates too.
                using ( FileStream fs = fi.Open( FileMode.Open ) )
                {
                    TemplateMetrics metrics = net.windward.api.csharp.Report.GetMetrics( fs );
                    if ( metrics.AutoTagData == null )
                    {
                        continue;
                    }

                    bool haveFields = false;
                    // The callback hands each data-source profile back unchanged, so profiles load
                    // as stored in the template.
                    DocGlobal doc = DocumentDataBuffer.LoadProfiles( metrics.AutoTagData, t.Name, ref haveFields,
                        delegate( string filename, DataSourceProfile profile, Exception ex, WindwardArrow.net.windward.arrow.interfaces.IDocumentInfo docinfo )
                        {
                            return profile; // do default (the same) thing
                        }, null, null );
                    foreach ( TemplateVar templateVar in doc.TemplateVars )
                    {
                        // Passes a fresh copy of all template variables along with the current one
                        // and its dataset select, capped at 10000 results.
                        List<VariableValuePair> vars = SelectResultsUtilities.GetSelectedData( doc.AllDataSources,
                            new List<TemplateVar>( doc.TemplateVars ), templateVar, ( (TemplateVariable)templateVar ).Dataset.Select, 10000, false, null );
                        // Every template variable needs a matching entry in opt.variables,
                        // compared with case-sensitive Equals, because rv is dereferenced straight
                        // away.
                        ReportVariable rv = Array.Find<ReportVariable>( opt.variables, val => val.Name.Equals( templateVar.Name ) );
                        rv.PossibleVals = vars.ConvertAll<String>( val => val.Text ).ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as populateReportSelectVals, but it works directly on template models, caps
        /// values at 100000 and writes into each template's Variables list.
        /// </summary>
        public void populateTemplateSelectVals( Models.Template[] templates )
        {
            foreach ( Models.Template t in templates )
            {
                String path = System.Web.HttpContext.Current.Server.MapPath( AppUtil.composeFilePath( AppConstants.TemplateUploadDir, t.Path, t.Name ) );
                FileInfo fi = new FileInfo( path );
                using ( FileStream fs = fi.Open( FileMode.Open ) )
                {
                    TemplateMetrics metrics = net.windward.api.csharp.Report.GetMetrics( fs );
                    if ( metrics.AutoTagData == null )
                    {
                        continue;
                    }

                    bool haveFields = false;
                    DocGlobal doc = DocumentDataBuffer.LoadProfiles( metrics.AutoTagData, t.Name, ref haveFields,
                        delegate( string filename, DataSourceProfile profile, Exception ex, WindwardArrow.net.windward.arrow.interfaces.IDocumentInfo docinfo )
                        {
                            return profile; // do default (the same) thing
                        }, null, null );
                    foreach ( TemplateVar templateVar in doc.TemplateVars )
                    {
                        List<VariableValuePair> vars = SelectResultsUtilities.GetSelectedData( doc.AllDataSources,
                            new List<TemplateVar>( doc.TemplateVars ), templateVar, ( (TemplateVariable)templateVar ).Dataset.Select, 100000, false, null );
                        // As above, each template variable needs a same-named entry in t.Variables
                        // before PossibleVals is set on it.
                        ReportVariable rv = t.Variables.Find( val => val.Name.Equals( templateVar.Name ) );
                        rv.PossibleVals = vars.ConvertAll<String>( val => val.Text ).ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the template by id. When none is found, it returns a ReportRun with a null Guid
        /// and TemplateId -1, and nothing is generated or recorded. Otherwise it defers to the
        /// overload below.
        /// </summary>
        public ReportRun runReport( ReportOptions options, Guid guid, String storageBasePath, String userName, Boolean scheduled )
        {
            Models.Template template = TemplateMgr.Instance.getTemplate( options.TemplateId, true, false );
            if ( template == null )
            {
                return (new ReportRun()
                {
                    Guid = null,
                    TemplateId = -1
                });
            }
            else
            {
                return runReport(template, guid, options, storageBasePath, userName, scheduled);
            }
        }

        /// <summary>
        /// Generates the report and records the run whether or not generation succeeded. A
        /// generation exception is caught and stored in the run's Error column rather than
        /// rethrown, so the returned ReportRun looks the same for success and failure. Failures
        /// from recordReportRun itself still propagate.
        /// </summary>
        public ReportRun runReport( Models.Template template, Guid guid, ReportOptions options,
            String storageBasePath, String userName, Boolean scheduled )
        {
            Exception error = null;

            // Sets the default on the caller's own options object, so the caller sees docx
            // afterwards and the recorded row matches.
            if ( options.OutputFormat == null )
                options.OutputFormat = DEFAULT_FORMAT;

            try
            {
                // The template file is located under storageBasePath, not under the upload
                // directory used by the select-value helpers.
                String path = AppUtil.composeFilePath( storageBasePath, template.Path, template.Name );
                ReportGenerator.Generate( template, path, guid.ToString(), options );
            }
            catch ( Exception e )
            {
                error = e;
            }

            // Runs after the try/catch so that failed runs also get a row.
            recordReportRun( template.Name, guid.ToString(), options.TemplateId, userName, options.OutputFormat, scheduled, error );

            return (new ReportRun()
            {
                Guid = guid.ToString(),
                TemplateId = options.TemplateId
            });
        }

        /// <summary>
        /// Inserts one RunReport row stamped with the current local time. Error holds an empty
        /// string on success or the JSON of an HttpError built from the exception.
        /// </summary>
        private void recordReportRun( String name, String guid, int templateId, String userName, String outputFormat, Boolean scheduled, Exception error )
        {
            using ( SqlConnection conn = new SqlConnection( connStr() ) )
            {
                conn.Open();

                SqlCommand commandAdd = conn.CreateCommand();
                // Builds one batch, for example INSERT INTO RunReport
                // (Name,Guid,TemplateId,Created,Owner,OutputFormat,Scheduled,Error) VALUES
                // (@Name,@Guid,...,@Error); followed by SELECT * FROM RunReport WHERE Id = (SELECT
                // MAX(Id) FROM RunReport);. Column and parameter lists must stay in the same
                // order.
                commandAdd.CommandText = String.Format( "INSERT INTO {0} (", RUN_REPORT_TABLE ) +
                    String.Format( "{0},", RUN_REPORT_NAME ) +
                    String.Format( "{0},", RUN_REPORT_GUID ) +
                    String.Format( "{0},", RUN_REPORT_TEMPLATE_ID ) +
                    String.Format( "{0},", RUN_REPORT_TIMESTAMP ) +
                    String.Format( "{0},", RUN_REPORT_OWNER ) +
                    String.Format( "{0},", RUN_REPORT_OUTPUT_FORMAT ) +
                    String.Format( "{0},", RUN_REPORT_SCHEDULED ) +
                    String.Format( "{0}", RUN_REPORT_ERROR ) +
                    ") VALUES (" +
                    String.Format( "{0},", PARAM_RUN_REPORT_NAME ) +
                    String.Format( "{0},", PARAM_RUN_REPORT_GUID ) +
                    String.Format( "{0},", PARAM_RUN_REPORT_TEMPLATE_ID ) +
                    String.Format( "{0},", PARAM_RUN_REPORT_TIMESTAMP ) +
                    String.Format( "{0},", PARAM_RUN_REPORT_OWNER ) +
                    String.Format( "{0},", PARAM_RUN_REPORT_OUTPUT_FORMAT ) +
                    String.Format( "{0},", PARAM_RUN_REPORT_SCHEDULED ) +
                    String.Format( "{0}", PARAM_RUN_REPORT_ERROR ) +
                    ");" +
                    String.Format( "SELECT * FROM {0} WHERE {1} = (SELECT MAX({2}) FROM {3});", RUN_REPORT_TABLE, RUN_REPORT_ID, RUN_REPORT_ID, RUN_REPORT_TABLE );
                
                commandAdd.Parameters.Add(PARAM_RUN_REPORT_NAME, SqlDbType.NVarChar);
                commandAdd.Parameters[PARAM_RUN_REPORT_NAME].Value = name;
                                
                commandAdd.Parameters.Add( PARAM_RUN_REPORT_GUID, SqlDbType.NVarChar );
                commandAdd.Parameters[PARAM_RUN_REPORT_GUID].Value = guid;

                commandAdd.Parameters.Add( PARAM_RUN_REPORT_TEMPLATE_ID, SqlDbType.Int );
                commandAdd.Parameters[PARAM_RUN_REPORT_TEMPLATE_ID].Value = templateId;
                
                commandAdd.Parameters.Add( PARAM_RUN_REPORT_TIMESTAMP, SqlDbType.DateTime );
                // Local server time. getRunReports and the paged query sort on this column, so row
                // order follows insertion time.
                commandAdd.Parameters[PARAM_RUN_REPORT_TIMESTAMP].Value = DateTime.Now;

                commandAdd.Parameters.Add( PARAM_RUN_REPORT_OUTPUT_FORMAT, SqlDbType.NVarChar );
                commandAdd.Parameters[PARAM_RUN_REPORT_OUTPUT_FORMAT].Value = outputFormat;

                commandAdd.Parameters.Add( PARAM_RUN_REPORT_SCHEDULED, SqlDbType.Bit );
                commandAdd.Parameters[PARAM_RUN_REPORT_SCHEDULED].Value = scheduled;

                commandAdd.Parameters.Add( PARAM_RUN_REPORT_ERROR, SqlDbType.NVarChar );
                // HttpError is built with detail included, and camel-case names are used so
                // readReport, which deserializes with the same resolver, can read it back.
                commandAdd.Parameters[PARAM_RUN_REPORT_ERROR].Value = error == null ? "" : JsonConvert.SerializeObject( new HttpError( error, true ), Formatting.None, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() } );

                // The parameter is always added. Its value is the user name, or DBNull when none
                // is given, which readReport reads back as an unset Owner.
                commandAdd.Parameters.Add( PARAM_RUN_REPORT_OWNER, SqlDbType.NVarChar);

                if (userName != null)

                    commandAdd.Parameters[PARAM_RUN_REPORT_OWNER].Value = userName;
                
                else
                    
                    commandAdd.Parameters[PARAM_RUN_REPORT_OWNER].Value = System.DBNull.Value;
                
                SqlDataReader reader;

                // The lock serializes executions of this batch across threads within this process
                // only.
                lock (_instance)

                    reader = commandAdd.ExecuteReader();

                reader.Close();
                conn.Close();
            }
        }

        /// <summary>
        /// Returns the run whose Guid matches, or null when none does. If several rows share a
        /// guid, the last one read wins. Permissions are not filled in here.
        /// </summary>
        public Report getRunReport ( String guid )
        {
            Report report = null;
            using ( SqlConnection conn = new SqlConnection( connStr() ) )
            {
                conn.Open();

                SqlCommand getReportCommand = conn.CreateCommand();
                getReportCommand.CommandText = String.Format( "SELECT * FROM {0} WHERE {1}={2};", RUN_REPORT_TABLE, RUN_REPORT_GUID, PARAM_RUN_REPORT_GUID );
                getReportCommand.Parameters.Add( PARAM_RUN_REPORT_GUID, SqlDbType.NVarChar );
                getReportCommand.Parameters[PARAM_RUN_REPORT_GUID].Value = guid;

                SqlDataReader reader = getReportCommand.ExecuteReader ();
                while (reader.Read())
                {
                    report = readReport ( reader );
                }
                reader.Close();

                conn.Close();
            }

            return report;
        }

        /// <summary>
        /// Returns every run, newest first, each with its template permissions attached.
        /// </summary>
        public List<Report> getRunReports ()
        {
            List<Report> reports = new List<Report>();

            using ( SqlConnection conn = new SqlConnection( connStr() ) )
            {
                conn.Open();

                SqlCommand getReportsCommand = conn.CreateCommand();
                getReportsCommand.CommandText = String.Format( "SELECT * FROM {0} ORDER BY {1} DESC;", RUN_REPORT_TABLE, RUN_REPORT_TIMESTAMP );
                SqlDataReader reader = getReportsCommand.ExecuteReader ();
                while (reader.Read())
                {
                    Report report = readReport ( reader );

                    reports.Add(report);
                }

                // The reader must be closed before populateReport, because it runs further
                // commands on this same connection, and a SqlConnection allows only one open
                // reader by default.
                reader.Close();

                foreach (Report r in reports)
                {
                    populateReport(r, conn);
                }

                conn.Close();
            }

            return reports;
        }

        /// <summary>
        /// Returns one newest-first page of runs plus the total row count. startIndex is a
        /// zero-based row offset and pageSize must be non-zero because of the division. For
        /// example, startIndex 25 with pageSize 10 gives PageNum 2 and rows 26 to 35.
        /// </summary>
        public PagedResult<Report> getRunReportsPaged ( int pageSize, int startIndex )
        {
            PagedResult<Report> pagedResult = new PagedResult<Report>();
            pagedResult.PageSize = pageSize;
            List<Report> reports = new List<Report>();
            pagedResult.Data = reports;

            using ( SqlConnection conn = new SqlConnection( connStr() ) )
            {
                conn.Open();

                // need to get total number of rows (used for page links)
                SqlCommand getReportsCmd = conn.CreateCommand();
                // Exclusive upper bound for RowNum. For example, startIndex 10 with pageSize 10
                // gives 21, so RowNum 11 to 20 pass.
                int endIndex = startIndex + pageSize + 1;
                getReportsCmd.CommandText = String.Format( "SELECT COUNT(*) AS Rows FROM {0}", RUN_REPORT_TABLE );
                SqlDataReader reader = getReportsCmd.ExecuteReader ();
                int rowCount = 0;
                while (reader.Read())
                {
                    // COUNT(*) comes back as an int, so a direct cast suffices.
                    rowCount = (int)reader["Rows"];
                }
                pagedResult.TotalNumItems = rowCount;
                pagedResult.PageNum = startIndex/pageSize;
                reader.Close();
                
                // ROW_NUMBER starts at 1, and the window keeps RowNum after startIndex through
                // startIndex + pageSize. For example, startIndex 0 and pageSize 10 gives rows 1 to
                // 10, newest first, and startIndex 10 rows 11 to 20.
                getReportsCmd.CommandText = String.Format( "SELECT * FROM (SELECT ROW_NUMBER() OVER (ORDER BY {1} DESC) AS RowNum, * FROM {0}) AS RowConstrainedResult WHERE RowNum > {2} AND RowNum < {3} ORDER BY RowNum;", RUN_REPORT_TABLE, RUN_REPORT_TIMESTAMP, startIndex, endIndex );
                reader = getReportsCmd.ExecuteReader ();
                while (reader.Read())
                {
                    Report report = readReport ( reader );
                    
                    reports.Add(report);
                }

                // Closed before populateReport for the same single-open-reader reason as in
                // getRunReports.
                reader.Close();

                foreach (Report r in reports)
                {
                    populateReport(r, conn);
                }

                conn.Close();
            }

            return pagedResult;
        }

        /// <summary>
        /// Does nothing for an unknown guid. Otherwise it deletes the generated file if there is
        /// one, then the run row. It then counts the template's remaining runs and checks whether
        /// the template row still exists.
        /// </summary>
        public void deleteReport(String guid)
        {
            Report report = getRunReport( guid );
            if ( report != null )
            {
                // A null file name is treated as "no file to delete", and the database row is
                // still removed.
                String reportFilename = ReportGenerator.GetGeneratedReportFileName( guid );
                if ( reportFilename != null )
                {
                    FileInfo reportFile = new FileInfo( reportFilename );
                    if ( reportFile.Exists )
                    {
                        reportFile.Delete();
                    }
                }

                using ( SqlConnection conn = new SqlConnection( connStr() ) )
                {
                    conn.Open();

                    SqlCommand deleteReportCommand = conn.CreateCommand();
                    deleteReportCommand.CommandText = String.Format( "DELETE FROM {0} WHERE {1}={2};", RUN_REPORT_TABLE, RUN_REPORT_GUID, PARAM_RUN_REPORT_GUID );
                    deleteReportCommand.Parameters.Add( PARAM_RUN_REPORT_GUID, SqlDbType.NVarChar );
                    deleteReportCommand.Parameters[PARAM_RUN_REPORT_GUID].Value = guid;
                    deleteReportCommand.ExecuteNonQuery();

                    deleteReportCommand = conn.CreateCommand();
                    // Counted after the delete, so the current run is excluded. For example, for a
                    // template with two runs, deleting the first leaves 1 and the permissions
                    // stay, while deleting the second leaves 0.
                    deleteReportCommand.CommandText = String.Format( "SELECT COUNT(*) AS Rows FROM {0} WHERE {1}={2};", RUN_REPORT_TABLE, RUN_REPORT_TEMPLATE_ID, PARAM_RUN_REPORT_TEMPLATE_ID );
                    deleteReportCommand.Parameters.Add( PARAM_RUN_REPORT_TEMPLATE_ID, SqlDbType.NVarChar );
                    deleteReportCommand.Parameters[PARAM_RUN_REPORT_TEMPLATE_ID].Value = report.TemplateId;
                    SqlDataReader reader = deleteReportCommand.ExecuteReader();
                    bool noRuns = false; // bool for if we should remove permissions
                    // COUNT(*) always yields one row, so noRuns reflects the real count.
                    if (reader.Read())
                    {
                        noRuns = (int)reader["Rows"] == 0;
                    }
                    reader.Close();

                    deleteReportCommand = conn.CreateCommand();
                    deleteReportCommand.CommandText = String.Format( "SELECT COUNT(*) AS Rows FROM {0} WHERE {1}={2};", TEMPLATES_TABLE, TEMPLATE_ID, PARAM_TEMPLATE_ID ); //cannot delete permissions if there is still an template
                    deleteReportCommand.Parameters.Add( PARAM_TEMPLATE_ID, SqlDbType.NVarChar );
                    deleteReportCommand.Parameters[PARAM_TEMPLATE_ID].Value = report.TemplateId;
                    reader = deleteReportCommand.ExecuteReader();
                    bool templateGone = false;
                    while (reader.Read())
                    {
                        // No Templates row has this Id any more.
                        templateGone = (int)reader["Rows"] == 0;
                    }
                    reader.Close();

                    // remove permissions if template has no run reports and doesn't exist
                    if (templateGone && noRuns)
                    {
                        deleteReportCommand = conn.CreateCommand();
                        // Both deletes go in one batch, WrappedPermissions first and then
                        // TemplatePermissions, sharing the single @TemplateId parameter added
                        // below.
                        deleteReportCommand.CommandText = String.Format( "DELETE FROM {0} WHERE {1}={2};", TEMPLATES_WRAPPED_PERMISSIONS_TABLE, TEMPLATE_PERM_ID, PARAM_TEMPLATE_PERM_ID );
                        deleteReportCommand.CommandText = deleteReportCommand.CommandText + String.Format( "DELETE FROM {0} WHERE {1}={2};", TEMPLATES_PERMISSIONS_TABLE, TEMPLATE_PERM_ID, PARAM_TEMPLATE_PERM_ID );
                        deleteReportCommand.Parameters.Add( PARAM_TEMPLATE_PERM_ID, SqlDbType.NVarChar );
                        deleteReportCommand.Parameters[PARAM_TEMPLATE_PERM_ID].Value = report.TemplateId;
                        deleteReportCommand.ExecuteNonQuery();
                    }

                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Maps the reader's current row. Id, Name, Guid, Created, Error and TemplateId are cast
        /// directly, so those columns must be non-null. OutputFormat, Owner and Scheduled are
        /// optional and stay at their model defaults when NULL.
        /// </summary>
        private Report readReport ( SqlDataReader rdr )
        {
            JsonSerializerSettings settings = new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() };

            Report report = new Report () 
            { 
                Id = (int)rdr[RUN_REPORT_ID], 
                Name = (string)rdr[RUN_REPORT_NAME], 
                Guid = (string)rdr[RUN_REPORT_GUID],
                Timestamp = (DateTime)rdr[RUN_REPORT_TIMESTAMP],
                Error = JsonConvert.DeserializeObject<HttpError>( (string)rdr[RUN_REPORT_ERROR], settings ),
                TemplateId = (int)rdr[RUN_REPORT_TEMPLATE_ID]
            };

            // A NULL column comes back from the indexer as DBNull, so the DBNull comparison is the
            // one that skips missing values.
            if ( rdr[RUN_REPORT_OUTPUT_FORMAT] != null && rdr[RUN_REPORT_OUTPUT_FORMAT] != System.DBNull.Value )
            {
                report.OutputFormat = (string)rdr[RUN_REPORT_OUTPUT_FORMAT];
            }
            if ( rdr[RUN_REPORT_OWNER] != null && rdr[RUN_REPORT_OWNER] != System.DBNull.Value )
            {
                report.Owner = (string)rdr[RUN_REPORT_OWNER];
            }
            if ( rdr[RUN_REPORT_SCHEDULED] != null && rdr[RUN_REPORT_SCHEDULED] != System.DBNull.Value )
            {
                // Reads the bit column as SqlBoolean and takes its Value, which is only safe
                // because NULL was excluded just above.
                report.Scheduled = rdr.GetSqlBoolean( rdr.GetOrdinal( RUN_REPORT_SCHEDULED ) ).Value;
            }

            return report;
        }

        /// <summary>
        /// Builds an in-memory zip with one entry per guid, named from the run's name without its
        /// last extension plus its output format. For example, Name "Sales.docx" with OutputFormat
        /// "pdf" becomes "Sales.pdf". A null array yields an empty archive, and the caller owns the
        /// returned stream.
        /// </summary>
        public Stream getReportsZipStream(string[] reportGuids)
        {
            Stream docsZipStream = new MemoryStream();
            // leaveOpen is true, so disposing the archive writes the zip's central directory
            // without closing the MemoryStream.
            using ( System.IO.Compression.ZipArchive archive =
                new System.IO.Compression.ZipArchive( docsZipStream, System.IO.Compression.ZipArchiveMode.Create, true ) )
            {
                if ( reportGuids != null )
                {
                    foreach ( String reportGuid in reportGuids )
                    {
                        Report report = getRunReport( reportGuid );
                        String reportFilename = ReportGenerator.GetGeneratedReportFileName( reportGuid );
                        // Each run name must contain a dot. LastIndexOf returns -1 otherwise, and
                        // Substring(0, -1) throws.
                        String entryFilename = String.Format( "{0}.{1}", report.Name.Substring( 0, report.Name.LastIndexOf( '.' ) ), report.OutputFormat );
                        System.IO.Compression.ZipFileExtensions.CreateEntryFromFile( archive, reportFilename, entryFilename );
                    }
                }
            }
            // Rewinds so the caller reads the archive from its first byte.
            docsZipStream.Seek( 0, SeekOrigin.Begin );

            return docsZipStream;
        }

        /// <summary>
        /// Sets isPrivate from the first WrappedPermissions row for the template and collects all
        /// of its TemplatePermissions rows. It then swaps each id-only Group or User stub for the
        /// full record fetched on the same connection. The template id is an int, so it is
        /// formatted straight into the SQL text.
        /// </summary>
        private void populateReport(Report report, SqlConnection conn)
        {
            SqlCommand command = conn.CreateCommand();
            // find if template is private group-wise for user
            command.CommandText = String.Format( "SELECT * FROM {0} WHERE {1}={2};", TEMPLATES_WRAPPED_PERMISSIONS_TABLE, TEMPLATE_PERM_ID, report.TemplateId );
            SqlDataReader reader = command.ExecuteReader();
            if (reader.Read())
            {
                // When the template has no WrappedPermissions row, isPrivate keeps whatever value
                // the model already had.
                report.isPrivate = (bool)reader[IS_PRIVATE];
            }
            reader.Close();

            // find user permissions
            command.CommandText = String.Format( "SELECT * FROM {0} WHERE {1}={2};", TEMPLATES_PERMISSIONS_TABLE, TEMPLATE_PERM_ID, report.TemplateId );
            reader = command.ExecuteReader();
            List<Permissions> perms = new List<Permissions>();
            while (reader.Read())
            {
                Permissions perm = readPermissions(conn, reader);
                perms.Add(perm);
            }
            reader.Close();
            // The group and user lookups run after the reader is closed, since they issue commands
            // on the same connection.
            foreach (Models.Permissions p in perms)
            {
                if (p.Group != null)
                {
                    p.Group = GroupMgr.Instance.getGroup(p.Group.Id, conn);
                }else if (p.User != null)
                {
                    p.User = UserMgr.getUser(p.User.Id, conn);
                }
            }

            report.Permissions = perms.ToArray();
        }

        /// <summary>
        /// Maps one permission row's flags. GroupId and UserId are string columns. When both are
        /// set only Group is filled, and when both are NULL neither is filled.
        /// </summary>
        private Permissions readPermissions ( SqlConnection conn, SqlDataReader rdr )
        {
            Permissions p = new Permissions () 
            {
                Id = (int) rdr[ID],
                Read = (Boolean) rdr[READ],
                Write = (Boolean)rdr[WRITE],
                Run = (Boolean)rdr[RUN],
                Schedule = (Boolean)rdr[SCHEDULE],
                ReadGeneratedReport = (Boolean)rdr[READ_GEN_REPORT]
            };

            String groupId = null;
            if ( !( rdr[GROUP_ID] is System.DBNull ) )
            {
                groupId = (String)rdr[GROUP_ID];
            }
            String userId = null;
            if ( !( rdr[USER_ID] is System.DBNull ) )
            {
                userId = (String)rdr[USER_ID];
            }

            // The Group and User objects carry only an Id here. populateReport replaces them with
            // full records afterwards.
            if ( groupId != null )
            {
                p.Group = new GroupModel() { Id = groupId };
            }
            else if ( userId != null )
            {
                p.User = new UserReturnModel() { Id = userId};
            }

            return p;
        }
    }
}
