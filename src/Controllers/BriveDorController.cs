/*
 * Exposes an HTTP API for running reports, polling and listing runs, downloading their output
 * singly or zipped, deleting runs, and managing report schedules. Most actions first ask
 * PermissionMgr whether the signed-in user holds a right on the template involved: RUN to run,
 * SCHEDULE for schedules, READ_GEN_REPORT for generated output. A failed check throws the
 * exception built by CapabilityException, while list actions instead drop the items the user may
 * not see. The work itself is handed to the ReportMgr and SchedulerMgr singletons and to
 * ReportGenerator's file helpers. A run is keyed by a Guid created in ProcessTemplate, and its
 * string form is what the check, download and delete routes take.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Generic;
using System.Linq;
using obviLor.Controllers.Managers;
using obviLor.BusinessLogic;
using obviLor.Filters;
using obviLor.Models;
using Microsoft.AspNet.Identity;
using Newtonsoft.Json;
using Swashbuckle.Swagger.Annotations;

using log4net;

namespace obviLor.Controllers
{
    /// <summary>
    /// Every route below is relative to this prefix, so runReport is served at api/runReport.
    /// </summary>
    [RoutePrefix("api")]
    /// <summary>
    /// Controller manages running, scheduling
    /// and downloading reports.
    /// </summary>
    public class BriveDorController : BaseApiController
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (BriveDorController));

        /// <summary>
        /// 
        /// Method process report options and runs report
        /// 
        /// </summary>
        /// <param name="options">
        /// Report options required for Windward Reports
        /// (ReportOptions class)
        /// </param>
        [Route("runReport")]
        [HttpPost]
        [CustomAuthorize]
        [SwaggerResponse(HttpStatusCode.OK, Type = typeof(ReportRun))]
        public IHttpActionResult RunReport(ReportOptions options)
        {
            // The template id comes from the request body, so the RUN right is checked against
            // whatever template the client names before any report work starts.
            bool hasPermission = PermissionMgr.Instance.UserHasPermissionTemplate(options.TemplateId, User.Identity.GetUserId(), PermissionEnum.RUN);
            if (!hasPermission)
                throw CapabilityException("User does not have permissions to run report on given template.");
            // ProcessTemplate blocks until ReportMgr.runReport returns, then answers with the new
            // run's guid and template id.
            return ProcessTemplate(options);
        }

        [Route("reportVarVals")]
        [HttpPost]
        [CustomAuthorize]
        public ReportOptions[] ReportVarVals(ReportOptions[] options)
        {
            try
            {
                // The same array object is sent back, so whatever populateReportSelectVals sets on
                // its elements is what the client receives.
                ReportMgr.Instance.populateReportSelectVals(options);
                return options;
            }
            catch (Exception)
            {
               throw;
            } 
        }



        [Route("createReportSchedule")]
        [HttpPost]
        [CustomAuthorize]
        public ScheduledReport createReportSchedule(ScheduledReportOptions options)
        {
            // Scheduling needs the SCHEDULE right, which is separate from the RUN right used by
            // runReport.
            bool hasPermission = PermissionMgr.Instance.UserHasPermissionTemplate(options.TemplateId, User.Identity.GetUserId(), PermissionEnum.SCHEDULE);
            if (!hasPermission)
                throw CapabilityException("User does not have permissions to schedule report on given template.");

            return SchedulerMgr.Instance.scheduleReport(options);
        }

        [Route("updateReportSchedule/{id}")]
        [HttpPost]
        [CustomAuthorize]
        public ScheduledReport updateReportSchedule([FromUri] int id, [FromBody] ScheduledReportOptions options)
        {
            // the right is needed on the schedule's present template as well as on the new one
            ScheduledReport existing = SchedulerMgr.Instance.getScheduledReport(id);
            // If no schedule has this id, existing is null and only the requested template is
            // checked, leaving updateScheduledReport to handle the unknown id. Example: moving a
            // schedule from template 3 to template 5 needs SCHEDULE on both 3 and 5.
            bool hasPermission = PermissionMgr.Instance.UserHasPermissionTemplate(options.TemplateId, User.Identity.GetUserId(), PermissionEnum.SCHEDULE)
                && (existing == null || PermissionMgr.Instance.UserHasPermissionTemplate(existing.Options.TemplateId, User.Identity.GetUserId(), PermissionEnum.SCHEDULE));
            if (!hasPermission)
                throw CapabilityException("User does not have permissions to schedule report on given template.");

            return SchedulerMgr.Instance.updateScheduledReport(id, options);
        }

        [Route("getReportSchedules")]
        [HttpGet]
        [CustomAuthorize]
        [SwaggerResponse(HttpStatusCode.OK, Type = typeof(IEnumerable<ScheduledReport>))]
        public IHttpActionResult getReportSchedules()
        {
            // CanSchedule runs one permission lookup per schedule and drops those the user may not
            // schedule on.
            IList<ScheduledReport> scheduledReports = SchedulerMgr.Instance.getScheduledReports();
            return Ok(scheduledReports.Where(CanSchedule));
        }

        [Route("getReportSchedulesPage")]
        [HttpGet]
        [CustomAuthorize]
        public PagedResult<ScheduledReport> GetReportSchedulesPaged([FromUri] int pageSize = 20, [FromUri] int startIndex = 0)
        {
            PagedResult<ScheduledReport> pagedResults = SchedulerMgr.Instance.getScheduledReportsPaged(pageSize, startIndex);
            // Filtering happens after the page is fetched, so a page can hold fewer than pageSize
            // items while the other paging values stay as the manager returned them. For example,
            // pageSize 20 with 5 hidden schedules yields 15 items.
            pagedResults.Data = pagedResults.Data.Where(CanSchedule).ToList();
            return pagedResults;
        }

        [Route("getReportSchedule/{id}")]
        [HttpGet]
        [CustomAuthorize]
        public ScheduledReport getReportSchedule(int id)
        {
            ScheduledReport scheduledReport = SchedulerMgr.Instance.getScheduledReport(id);
            // The right is checked on the template stored with the schedule, not on anything
            // supplied in the request.
            bool hasPermission = PermissionMgr.Instance.UserHasPermissionTemplate(scheduledReport.Options.TemplateId, User.Identity.GetUserId(), PermissionEnum.SCHEDULE);
            if (!hasPermission)
                throw CapabilityException("User does not have permissions to schedule report on given template.");

            return scheduledReport;
        }

        [Route("deleteReportSchedule/{id}")]
        [HttpDelete]
        [CustomAuthorize]
        public IHttpActionResult deleteReportSchedule(int id)
        {
            ScheduledReport scheduledReport = SchedulerMgr.Instance.getScheduledReport(id);
            bool hasPermission = PermissionMgr.Instance.UserHasPermissionTemplate(scheduledReport.Options.TemplateId, User.Identity.GetUserId(), PermissionEnum.SCHEDULE);
            if (!hasPermission)
                throw CapabilityException("User does not have permissions to schedule report on given template.");

            // The delete runs only after the permission check on the schedule's current template
            // has passed.
            SchedulerMgr.Instance.deleteScheduledReport(id);
            return Ok();
        }

        [Route("downloadReport/{guid}")]
        [HttpGet]
        [CustomAuthorize]
        public IHttpActionResult downloadReport(string guid)
        {
            // The run record is looked up by guid so its template can be used for the
            // READ_GEN_REPORT check.
            Report runReport = ReportMgr.Instance.getRunReport(guid);
            bool hasPermission = PermissionMgr.Instance.UserHasPermissionTemplate(runReport.TemplateId, User.Identity.GetUserId(), PermissionEnum.READ_GEN_REPORT);
            if (!hasPermission)
                throw CapabilityException("User does not have permissions to read generated report on given template.");

            // The file path is derived from the guid alone. When no file is there, for example
            // because the run is still going, failed or was deleted, the answer is 404.
            var reportPath = ReportGenerator.GetGeneratedReportFileName(guid);
            var fileInfo = new FileInfo(reportPath);

            return fileInfo.Exists ? (IHttpActionResult)new FileResult(fileInfo.FullName, null) : NotFound();
        }

        [Route("downloadReports")]
        [HttpGet]
        [CustomAuthorize]
        public HttpResponseMessage downloadReports([FromUri] string[] guids)
        {
            // Every guid is checked before any zip is built, so one forbidden guid fails the whole
            // request. An empty array skips the loop and goes straight to building the zip.
            foreach (var guid in guids)
            {
                Report runReport = ReportMgr.Instance.getRunReport(guid);
                bool hasPermission = PermissionMgr.Instance.UserHasPermissionTemplate(runReport.TemplateId, User.Identity.GetUserId(), PermissionEnum.READ_GEN_REPORT);
                if (!hasPermission)
                    throw CapabilityException("User does not have permissions to read generated report on given template.");
            }


            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            // The zip stream becomes the response body as a generic octet-stream, with no file
            // name header set here.
            Stream stream = ReportMgr.Instance.getReportsZipStream(guids);
            response.Content = new StreamContent(stream);
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            return response;
        }

        [Route("checkReport/{guid}")]
        [HttpGet]
        [CustomAuthorize]
        [SwaggerResponse(HttpStatusCode.OK, Description = "Report generation is finished")]
        [SwaggerResponse(HttpStatusCode.Accepted, Description = "Report is still running")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Description = "An error occured while running report; error is returned in response body")]
        public IHttpActionResult checkReport(string guid)
        {
            // Passing false means a finished report answers with an empty 200 rather than with its
            // contents.
            return CheckForReport(guid, false);
        }

        [Route("getReports")]
        [HttpGet]
        [CustomAuthorize]
        public List<Report> getReports()
        {
            // FindAll with the CanReadReport method group keeps only runs whose template grants
            // READ_GEN_REPORT to the user.
            return ReportMgr.Instance.getRunReports().FindAll(CanReadReport);
        }

        [Route("getReportsPage")]
        [HttpGet]
        [CustomAuthorize]
        public PagedResult<Report> GetReportsPaged([FromUri] int pageSize = 20, [FromUri] int startIndex = 0)
        {
            PagedResult<Report> pagedResults = ReportMgr.Instance.getRunReportsPaged(pageSize, startIndex);
            // This applies the same after-the-page filtering as the schedule page, so the page
            // size can shrink in the same way.
            pagedResults.Data = pagedResults.Data.Where(CanReadReport).ToList();
            return pagedResults;
        }

        /// <summary>Whether the user may see a schedule in the lists: the schedule right on its template.</summary>
        private bool CanSchedule(ScheduledReport scheduledReport)
        {
            return PermissionMgr.Instance.UserHasPermissionTemplate(scheduledReport.Options.TemplateId, User.Identity.GetUserId(), PermissionEnum.SCHEDULE);
        }

        /// <summary>Whether the user may see a run in the lists: the right to read its template's generated reports.</summary>
        private bool CanReadReport(Report runReport)
        {
            return PermissionMgr.Instance.UserHasPermissionTemplate(runReport.TemplateId, User.Identity.GetUserId(), PermissionEnum.READ_GEN_REPORT);
        }

        [Route("deleteReport/{guid}")]
        [HttpDelete]
        [CustomAuthorize]
        public IHttpActionResult DeleteReport(string guid)
        {
            // Deleting a run requires only READ_GEN_REPORT on its template, the same right as
            // downloading it.
            Report runReport = ReportMgr.Instance.getRunReport(guid);
            bool hasPermission = PermissionMgr.Instance.UserHasPermissionTemplate(runReport.TemplateId, User.Identity.GetUserId(), PermissionEnum.READ_GEN_REPORT);
            if (!hasPermission)
                throw CapabilityException("User does not have permissions to read generated report on given template.");

            ReportMgr.Instance.deleteReport(guid);
            return Ok();
        }

        /// <summary>
        /// Method runs report when given a ReportOptions object
        /// containing the required report options as data.
        /// </summary>
        /// <param name="options">Report options to generate report</param>
        /// <returns>returns guid and template id of the report run</returns>
        IHttpActionResult ProcessTemplate(ReportOptions options)
        {
            // The guid is both passed to the run and returned to the client, which then uses it
            // with checkReport, downloadReport and deleteReport.
            var guid = Guid.NewGuid();
            // The server path and user name are read from HttpContext.Current before Task.Run,
            // because that context belongs to the request thread and is not available on a
            // thread-pool thread.
            var storageBasePath = HttpContext.Current.Server.MapPath(AppConstants.TemplateUploadDir);
            String userName = HttpContext.Current.User.Identity.Name;
            // Wait blocks the request thread until runReport finishes. An exception thrown there
            // reaches the caller wrapped in an AggregateException.
            Task.Run(() =>
            {
                ReportMgr.Instance.runReport(options, guid, storageBasePath, userName, false);
            }).Wait();
            return Ok(new ReportRun { Guid = guid.ToString(), TemplateId = options.TemplateId});
        }

        /// <summary>
        /// Method checks if report is currently being generated 
        /// or returns the report, if report either already got generated
        /// or has thrown errors.
        /// If report is still generating returns 202 - ACCEPTED.
        /// </summary>
        /// <param name="guid">Guid of report in process</param>
        /// <param name="returnReport">Whether the generated report is returned to client</param>
        private IHttpActionResult CheckForReport(string guid, bool returnReport)
        {
            // The checks run in order: a run still generating gets 202 even if files exist, then a
            // report file gives 200, then an error file gives 500, and anything else gives 404.
            if (ReportGenerator.IsReportGenerating(guid))
            {
                return StatusCode(HttpStatusCode.Accepted);
            }

            if (ReportGenerator.ReportFileExists(guid))
            {
                // With returnReport set, the response body carries the guid together with the
                // bytes read from the report file.
                if(returnReport) return Ok(new ReturnedReport {
                    Guid = guid,
                    Data = ReportGenerator.ReadReportFile(guid)
                });
                return Ok();
            }

            if (ReportGenerator.ErrorFileExists(guid))
            {
                // The error body comes from the stored run record, not from the contents of the
                // error file.
                HttpError error = ReportMgr.Instance.getRunReport(guid).Error;
                return Content(HttpStatusCode.InternalServerError, error);
            }

            return NotFound();
        }

        /// <summary>
        /// Copies the request content and appends a line break to it
        /// </summary>
        protected StreamContent handlerForMultiPartWithCRLF()
        {
            // Result blocks synchronously until the whole request body stream is available.
            var stream = Request.Content.ReadAsStreamAsync().Result;

            var ms = new MemoryStream();
            stream.CopyTo(ms);
            // Seeking to the end makes sure the line break goes after the copied request bytes.
            ms.Seek(0, SeekOrigin.End);

            // StreamWriter(Stream) encodes as UTF-8 without a byte order mark, and WriteLine
            // writes Environment.NewLine. Flush pushes those bytes into the memory stream while
            // leaving it open.
            var sw = new StreamWriter(ms);
            sw.WriteLine();
            sw.Flush();

            // Rewinding makes readers of the new content start from the first copied byte rather
            // than from the end.
            ms.Position = 0;

            var sc = new StreamContent(ms);
            // The original content headers, such as Content-Type with its multipart boundary, are
            // copied onto the new content so it parses as the original did.
            foreach (var header in Request.Content.Headers)
            {
                sc.Headers.Add(header.Key, header.Value);
            }
            return sc;
        }
    }
}
