/*
 * Renders a template and its data sources into a document with the Windward reporting engine. The
 * result is either returned in memory or written to disk under a guid for later polling. The
 * in-memory Generate downloads the template, picks a Report subclass by output format, runs setup,
 * binds data sources built per type string with shared variables, then completes the run. The guid
 * overload wraps it with marker files in the reports directory: {guid}.job while running,
 * {guid}.{format} for the output and {guid}.err on failure. The Exists, Read and Delete methods
 * look these files up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using obviLor.Controllers.Managers;
using obviLor.Models;
using net.windward.api.csharp;
using net.windward.datasource;
using net.windward.utils.io;
using Newtonsoft.Json;
using WindwardInterfaces.net.windward.api.csharp;
using WindwardReportsAPI.net.windward.api.csharp;
using ConnectMode = Kailua.net.windward.utils.FileUtils.CONNECT_MODE;
using System.Net;
using net.windward.csharp.xml;
using net.windward.datasource.ado;
using WindwardInterfaces.net.windward.datasource;
using WindwardReportsDrivers.net.windward.datasource;
using net.windward.api.util;
using System.Text;
using System.Net.Mail;
using System.Web;
using System.Web.Hosting;
using DateTime=System.DateTime;
using Report = net.windward.api.csharp.Report;
using Kailua.net.windward.utils;

namespace obviLor.BusinessLogic
{
    public class ReportGenerator
    {
		/// <summary>
		/// Keys are the lowercased, trimmed Datasource.Type values. Each builder returns the name
		/// the data source is registered under, paired with the engine data source. Types not
		/// listed here are skipped by ApplyDatasources without error.
		/// </summary>
		private static readonly Dictionary<string, Func<Datasource, Tuple<string, IReportDataSource>>> DatasourceBuilderMap
			= new Dictionary<string, Func<Datasource, Tuple<string, IReportDataSource>>>() { 
				{ "sql", BuildSqlDatasource }, { "xml", BuildXmlDatasource }, { "json", BuildJsonDatasource }, { "odata", BuildODataDatasource }, { "salesforce", BuildSalesforceDatasource } };

		/// <summary>
		/// Converts a variable's value by its lowercased Type. "text" and any unknown type keep the
		/// raw value. Convert throws when a value cannot be parsed, such as "abc" as int.
		/// </summary>
		private static Dictionary<string, Func<object, object>> variableTypeMap = new Dictionary<string, Func<object, object>>() {
			{ "text", (v) => { return v; } }, { "int", (v) => { return Convert.ToInt64(v); } },
			{ "float", (v) => { return Convert.ToDouble(v); } }, { "datetime", (v) => { return Convert.ToDateTime(v); } } };

		private static Dictionary<string, ConnectMode> connectModeMap = new Dictionary<string, ConnectMode>() {
			{ "identity", ConnectMode.Identity }, { "basic", ConnectMode.SsoBasic }, { "credentials", ConnectMode.UserCredentials }, { "windowsauth", ConnectMode.WindowsAuth } };

		/// <summary>
		/// Each entry wraps the template stream as input and the target stream as output. The same
		/// format string becomes the extension of the stored report file.
		/// </summary>
		private static Dictionary<string, Func<Stream, Stream, Report>> processMap = new Dictionary<string, Func<Stream, Stream, Report>>() {
			{ "pdf", (input, output) => { return new ReportPdf(input, output); } },
			{ "docx", (input, output) => { return new ReportDocx(input, output); } },
			{ "xlsx", (input, output) => { return new ReportXlsx(input, output); } },
			{ "pptx", (input, output) => { return new ReportPptx(input, output); } },
			{ "csv", (input, output) => { return new ReportCsv(input, output); } },
			{ "html", (input, output) => { return new ReportHtml(input, output); } },
			{ "rtf", (input, output) => { return new ReportRtf(input, output); } } };

		#region Main Functions

		/// <summary>Get the current WindwardReportEngine version.</summary>
		/// <returns>The Windward Reports Engine version.</returns>
		public static string GetVersion()
        {
            return net.windward.api.csharp.Report.Version;
        }

		/// <summary>Generate the report described by the input parameters.</summary>
		/// <returns>A <see cref="MemoryStream"/> containging the output document.</returns>
		public static MemoryStream Generate(Template template, string templateUri, ReportOptions options)
		{
			// The whole template is downloaded into memory before processing, and outputStream is
			// handed to the Report as its target.
			var templateStream = new MemoryStream(new WebClient().DownloadData(templateUri));
			var outputStream = new MemoryStream();

			var report = CreateProcess(options.OutputFormat, templateStream, outputStream);
			SetupProcess(report, template);
			ApplyDatasources(report, template, options.variables);
			// Calls run in a fixed order: create, ProcessSetup, ProcessData (skipped when the
			// template has no data sources), then ProcessComplete. The returned stream is not
			// rewound, so callers must seek to the start before reading it.
			report.ProcessComplete();

	        return outputStream;
		}

		
		/// <summary>Generate the report described by the input parameters and store it in the reports directory under the given guid.</summary>
		/// <remarks>
		/// The stored report can be polled for using the
		/// <see cref="IsReportGenerating"/>, <see cref="ReportFileExists"/> and <see cref="ReadReportFile"/> methods.
		/// </remarks>
		public static void Generate(Template template, string templateUri, string guid, ReportOptions options)
		{
			try {
				// The empty .job file marks the run as in progress for IsReportGenerating, and it
				// exists before any download or processing starts.
				using (File.CreateText(GetJobFileName(guid))) { }

				var reportOutputStream = Generate(template, templateUri, options);
				using (var fileStream = new FileStream (GetReportFileName (guid, options.OutputFormat), FileMode.Create)) {
					// The rewind is needed because Generate does not reset the stream position;
					// without it, CopyTo would copy nothing.
					reportOutputStream.Seek(0, SeekOrigin.Begin);
					reportOutputStream.CopyTo(fileStream);
				}

				// The marker is removed before emailing, so a slow or failing send never shows as
				// still generating.
				File.Delete(GetJobFileName(guid));

				var email = options.email;
				if (email != null && email.Enabled)
				{
					var reportFiles = new Dictionary<string, string>();
					var scheduledReportOptions = options as ScheduledReportOptions;
					// Scheduled runs name the attachment after the schedule. Otherwise the
					// template name without extension is used, e.g. "Sales.docx" with format pdf
					// gives "Sales.pdf".
					var scheduleName = null != scheduledReportOptions?.Schedule ? scheduledReportOptions.Schedule.name : Path.GetFileNameWithoutExtension(template.Name);
					reportFiles.Add(GetReportFileName(guid, options.OutputFormat), scheduleName + "." + options.OutputFormat);  // file name of report, name users download
					EmailService.Send(new[] { email.to }, email.subject, email.body, reportFiles);
				}
			} catch (Exception e) {
				// On any failure, including an email failure after the report was saved, the
				// exception text goes into {guid}.err and the .job marker is removed. In that case
				// a report file and an error file can both exist for the same guid.
				using (StreamWriter writer = File.CreateText(GetErrorFileName(guid))) { writer.Write(e); }
				File.Delete(GetJobFileName(guid));
				throw e;
			}
		}

		/// <summary>Check if the report generation operation specified by the given guid is running.</summary>
		public static bool IsReportGenerating(string guid)
		{
			return File.Exists(GetJobFileName(guid));
		}

		/// <summary>Check if the report was generated for the operation specified by the given guid.</summary>
		/// <remarks>Returns true if the file exists on disk, false otherwise. The report extension does not need to be specified.</remarks>
		public static bool ReportFileExists(string guid)
		{
			return null != GetGeneratedReportFileName(guid);
		}

		/// <summary>Read the generated report for the operation specified by the guid.</summary>
		public static byte[] ReadReportFile(string guid)
		{
			return File.ReadAllBytes(GetGeneratedReportFileName(guid));
		}

		public static void DeleteReport(string guid)
		{
			// Deletes every file sharing the guid prefix, including any .job and .err markers, not
			// just the report.
			foreach (var file in Directory.EnumerateFiles(GetReportsDir(), string.Format("{0}.*", guid))) {
				File.Delete(file);
			}
		}

		/// <summary>Check if the error file was generated for the operation specified by the given guid.</summary>
		/// <remarks>Returns true if the file exists on disk, false otherwise.</remarks>
		public static bool ErrorFileExists(string guid)
		{
			return File.Exists(GetErrorFileName(guid));
		}

		/// <summary>Read the error file for the operation specified by the guid.</summary>
		public static byte[] ReadErrorFile(string guid)
		{
			return File.ReadAllBytes(GetErrorFileName(guid));
		}

		public static string GetGeneratedReportFileName(string guid)
		{
			// The report extension is not known here, so the first {guid}.* file that is neither a
			// .job nor an .err file is taken as the report. Null means none was found.
			foreach (var file in Directory.EnumerateFiles(GetReportsDir(), string.Format("{0}.*", guid))) {
				if ((!file.EndsWith(".job")) && (!file.EndsWith(".err")))
					return file;
			}
			return null;
		}

		#endregion

		#region Helper Functions

		private static string GetJobFileName(string guid)
		{
			return string.Format("{0}\\{1}.job", GetReportsDir(), guid);
		}

		private static string GetReportFileName(string guid, string ext)
		{
			return string.Format("{0}\\{1}.{2}", GetReportsDir(), guid, ext);
		}
		private static string GetErrorFileName(string guid)
		{
			return string.Format("{0}\\{1}.err", GetReportsDir(), guid);
		}
		private static string GetReportsDir()
		{
			var reportsDir = ConfigManager.Instance.ReportsDir;
			// Mono's HostingEnvironment.MapPath answers only on a request's thread, and reports are also made in
			// Task.Run and on the scheduler's threads: there the application root is used as ASP.NET does.
			var dir = HostingEnvironment.MapPath(reportsDir) ?? Path.Combine(HttpRuntime.AppDomainAppPath, reportsDir.TrimStart('~', '\\', '/'));
			// The directory is created on demand whenever it is missing, so callers never need to
			// set it up first.
			if (!Directory.Exists(dir)) {
				Directory.CreateDirectory(dir);
			}
			return dir;
		}

		private static void ApplyDatasources(Report report, Template template, ReportVariable[] vars)
		{
			// With no data sources the method returns before ProcessData, so ProcessData is never
			// called for such a template.
			if (null == template.Datasources) return;
			var dataSourceMap = new Dictionary<string, IReportDataSource>();
			var variablesMap = BuildVariables(template, vars);

			foreach (var ds in template.Datasources) {
				
				var type = null != ds.Type ? ds.Type.Trim().ToLower() : "";
				
				if (DatasourceBuilderMap.ContainsKey(type))
				{
					// The builder's name becomes the key in the map passed to ProcessData. Two
					// data sources with the same name make Add throw.
					var res = DatasourceBuilderMap[type].DynamicInvoke(ds) as Tuple<string, IReportDataSource>;
					string repTemplateName = res.Item1;
					IReportDataSource repTemplateDatasource = res.Item2;
					// Every data source receives the same variables dictionary instance, and an
					// empty map is not assigned at all.
					if (null != variablesMap && variablesMap.Count > 0)
						repTemplateDatasource.Map = variablesMap;
					dataSourceMap.Add(repTemplateName, repTemplateDatasource);
				}
			}
			try {
				report.ProcessData(dataSourceMap);
			} finally {
				foreach (var repTemplateDatasource in dataSourceMap.Values) repTemplateDatasource.Close();
			}
		}

		private static Dictionary<string, object> BuildVariables(Template t, ReportVariable[] variables)
		{
			var map = new Dictionary<string, object>();

			IDictionary<string, ReportVariable> variableDict = new Dictionary<string, ReportVariable>();
			// Supplied variables are indexed by name, and a duplicate name in the request makes
			// Add throw ArgumentException.
			if (variables != null) { foreach (var v in variables)  variableDict.Add(v.Name, v); }

			foreach (var v in t.Variables.ToArray())
			{
				ReportVariable supplied;
				// Only variables the template declares are output. A supplied one replaces the
				// template's entry whole, so its own Type, not the template's, drives conversion.
				// Example: template count of type int with value 5, supplied count of type int
				// with value "7", gives 7 as a long.
				var o = variableDict.TryGetValue(v.Name, out supplied) && supplied != null ? supplied : v;
				// Variables with no name or no value are left out of the map rather than passed as
				// null.
				if (null != o.Name && null != o.Value)
				{
					object val = o.Value;
					if (null != o.Type) {
						var vType = o.Type.Trim().ToLower();
                        if (variableTypeMap.ContainsKey(vType)) val = variableTypeMap[vType].DynamicInvoke(val);
					}
                    map.Add(o.Name, val);
				}
			}

			return map;
		}

		private static void ApplyDatasets(IReportDataSource datasource, string name, Dataset[] datasets)
		{
			if (null == datasets) return;

			var dsList = new List<DatasetBase>();
			foreach (var ds in datasets) {
			    var stream = LoadEmbeddedOrExternal(ds.Data, ds.Uri);
                if (null == stream)
                {
                    continue;
                }
				var ar = DatasetFactory.ReadPod(stream, name);
				if (null != ar) dsList.AddRange(ar);
			}
			datasource.Datasource.setDatasets(dsList.ToArray());
		}

		private static Tuple<string, IReportDataSource> BuildSqlDatasource(Datasource ds)
		{
			var name = null != ds.Name ? ds.Name : "";
            var repds = new AdoDataSourceImpl(ds.ClassName, ds.ConnectionString);
			return new Tuple<string, IReportDataSource>(name, repds);
		}

        private static Tuple<string, IReportDataSource> BuildXmlDatasource(Datasource ds)
        {
            var name = null != ds.Name ? ds.Name : "";

            var data = LoadXmlData(ds);
            var schema = LoadXmlSchema(ds);
            // The schema is optional: when neither SchemaData nor SchemaUri is set, LoadXmlSchema
            // returns null and the data is read without one.
            var repds = null == schema ? new XmlDataSourceImpl(data, false) : new XmlDataSourceImpl(data, schema, false);
			return new Tuple<string, IReportDataSource>(name, repds);
        }

        private static Tuple<string, IReportDataSource> BuildJsonDatasource(Datasource ds)
        {
            var name = null != ds.Name ? ds.Name : "";
            
            // Embedded bytes take precedence over a URI. Otherwise a connection string is
            // assembled from the set fields only, e.g. Uri and Password alone give
            // "Url=<uri>;Password=<password>;".
            if (null != ds.Data)
            {
                var repds = new JsonDataSourceImpl(new MemoryStream(ds.Data));
                return new Tuple<string, IReportDataSource>(name, repds);
            }
            else
            {
                var sb = new StringBuilder();
                if (null != ds.Uri) sb.Append("Url=" + ds.Uri + ";");
                if (null != ds.Domain) sb.Append("Domain=" + ds.Domain + ";");
                if (null != ds.Username) sb.Append("Username=" + ds.Username + ";");
                if (null != ds.Password) sb.Append("Password=" + ds.Password + ";");
                var repds = new JsonDataSourceImpl(sb.ToString(), JsonDataSourceImpl.MODE.DIRECT);
                return new Tuple<string, IReportDataSource>(name, repds);
            }
        }
        
        private static Tuple<string, IReportDataSource> BuildODataDatasource(Datasource ds)
        {
            var name = null != ds.Name ? ds.Name : "";

	        // Version defaults to 1 when none is given. A value that does not parse as an integer,
	        // such as "v4", becomes 3, while "4" stays 4.
	        var version = 1;
            if (null != ds.ODataVersion)
			{
				if (!int.TryParse(ds.ODataVersion, out version))
					version = 3;
			}

            ConnectMode connectMode = ConnectMode.Identity;
            // The protocol is trimmed and lowercased before lookup, so " Basic" selects SsoBasic.
            // A null or unknown protocol keeps Identity.
            var protocol = null != ds.ODataProtocol ? ds.ODataProtocol.Trim().ToLower() : null;
            if (null != protocol && connectModeMap.ContainsKey(protocol))
                connectMode = connectModeMap[protocol];

            var sb = new StringBuilder();
            if (null != ds.Uri) sb.Append("Url=" + ds.Uri + ";");
            if (null != ds.Domain) sb.Append("Domain=" + ds.Domain + ";");
            if (null != ds.Username) sb.Append("Username=" + ds.Username + ";");
            if (null != ds.Password) sb.Append("Password=" + ds.Password + ";");
			sb.Append("CommunicationProtocol=" + connectMode.ToString() + ";");
			sb.Append("Version=" + version.ToString() + ";");
            var repds = new ODataDataSourceImpl(sb.ToString());
            return new Tuple<string, IReportDataSource>(name, repds);
        }

		private static Tuple<string, IReportDataSource> BuildSalesforceDatasource(Datasource ds)
		{
			var name = null != ds.Name ? ds.Name : "";
			// Only username, password and token reach the engine; the Uri field is not used for
			// Salesforce.
			var repds = new SFDataSourceImpl(ds.Username, ds.Password, ds.SalesforceToken, true);
			return new Tuple<string, IReportDataSource>(name, repds);
		}

		private static Stream LoadXmlData(Datasource ds)
		{
			// Unlike the schema, XML data is required, so this check turns an absent source into a
			// ReportGeneratorException instead of a null stream.
			if (null == ds.Data && null == ds.Uri)
				throw new ReportGeneratorException("XML data source not provided. Use a Data or Uri element.");

			return LoadEmbeddedOrExternal(ds.Data, ds.Uri);
		}

		private static Stream LoadXmlSchema(Datasource ds)
		{
			return LoadEmbeddedOrExternal(ds.SchemaData, ds.SchemaUri);
		}

		private static Stream LoadEmbeddedOrExternal(byte[] embeddedData, string externalUri)
		{
			// Embedded bytes win over the URI, and a URI is downloaded fully into memory. With
			// neither, null is returned and the caller decides whether that is an error.
			if (null != embeddedData) return new MemoryStream(embeddedData);
            else if (null != externalUri) return new MemoryStream(new WebClient().DownloadData(externalUri));
            else return null;
		}

		private static void SetupProcess(Report report, Template template)
		{
			report.ProcessSetup();
		}

		private static Report CreateProcess(string format, Stream input, Stream output)
		{
			// The format is trimmed and lowercased, so " PDF " selects ReportPdf. A null format
			// becomes empty and, like any unlisted format, raises ReportGeneratorException.
			format = null != format ? format.Trim().ToLower() : "";
            if (processMap.ContainsKey(format)) return processMap[format].DynamicInvoke(input, output) as Report;
			else throw new ReportGeneratorException(string.Format("Invalid OutputFormat: [{0}]", format));
		}

		#endregion
    }
}
