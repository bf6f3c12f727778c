/*
 * Runs a report when the Quartz scheduler fires this job. It reads the report options, storage
 * base path and user name from the job's data map and passes them, with a new instance id, to the
 * shared ReportMgr.
 */
using log4net;
using obviLor.Models;
using Quartz;
using System;
using System.Threading.Tasks;
using obviLor.Controllers.Managers;

namespace obviLor.BusinessLogic.Scheduler
{
    public class RunReportJob : IJob
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(RunReportJob));

        public Task Execute(IJobExecutionContext context)
        {
            // A data map value of another type makes these casts throw.
            ReportOptions options = (ReportOptions)context.JobDetail.JobDataMap["reportOptions"];
            Log.Info(String.Format("Scheduled report running for template {0}", options.TemplateId));
            Guid instanceId = Guid.NewGuid();
            string storageBasePath = (string)context.JobDetail.JobDataMap["storageBasePath"];
            string username = (string)context.JobDetail.JobDataMap["userName"];
            ReportMgr.Instance.runReport(options, instanceId, storageBasePath, username, true);
            // The report has already run by this point, so the task is returned completed.
            return Task.CompletedTask;
        }
    }
}
