/*
 * Stores scheduled reports as rows in a SQL table, with their options as JSON, and mirrors each
 * row as Quartz jobs in an in-memory job store. Every job is keyed "<row Id>.<index>" in a group
 * named after the report owner, where index is the position of its builder from ReportTrigger.
 * Deleting and updating rebuild that builder list from the stored options to find the keys again.
 * Because the store lives in memory, StartScheduler recreates all jobs from the table, and every
 * scheduling method needs it to have run first. One shared instance is exposed through Instance,
 * and the Quartz scheduler is held in a static field.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using log4net;
using System.DirectoryServices.AccountManagement;
using System.Data.SqlClient;
using System.Data.Sql;
using System.Data;
using Quartz;
using Quartz.Impl;
using obviLor.Models;
using obviLor.BusinessLogic;
using obviLor.BusinessLogic.Scheduler;

namespace obviLor.Controllers.Managers
{
	public class SchedulerMgr : DbMgr
	{
		/// <summary>
		/// Column names, each paired with the SQL parameter name used to bind its value.
		/// </summary>
		private const string SCHEDULED_REPORT_TABLE = "ScheduledReport";
		private const string SCHEDULED_REPORT_ID = "Id";
		private const string PARAM_SCHEDULED_REPORT_ID = "@Id";
		private const string SCHEDULED_REPORT_OPTIONS = "ReportOptions";
		private const string PARAM_SCHEDULED_REPORT_OPTIONS = "@ReportOptions";
		private const string SCHEDULED_REPORT_OWNER = "Owner";
		private const string PARAM_SCHEDULED_REPORT_OWNER = "@Owner";
		private const string SCHEDULED_REPORT_NAME = "Name";
		private const string PARAM_SCHEDULED_REPORT_NAME = "@Name";
		private const string SCHEDULED_REPORT_TEMPLATE_ID = "TemplateId";
		private const string PARAM_SCHEDULED_REPORT_TEMPLATE_ID = "@TemplateId";

		// Singleton instance
		private static readonly SchedulerMgr _instance = new SchedulerMgr();

		// Quartz scheduler object
		private static IScheduler scheduler;

		/// <summary>
		/// Protected so outside code goes through Instance, while subclasses can still construct
		/// it.
		/// </summary>
		protected SchedulerMgr () : base(){}

		public static SchedulerMgr Instance
		{
			get { return _instance; }
		}

		/// <summary>
		/// Uses three worker threads, so at most three report jobs run at once, and a RAM job store
		/// that loses every job when the process ends. It blocks on Quartz's asynchronous calls. It
		/// needs HttpContext.Current, because rescheduling reads the mapped template folder.
		/// </summary>
		public void StartScheduler()
		{
			// instantiate Quartz scheduler
			NameValueCollection props = new NameValueCollection
			{
				{ "quartz.scheduler.instanceName", "WindwardStormServerScheduler" },
				{ "quartz.threadPool.threadCount", "3" },
				{ "quartz.jobStore.type", "Quartz.Simpl.RAMJobStore, Quartz" }
			};

			ISchedulerFactory factory = new StdSchedulerFactory (props);
			scheduler = factory.GetScheduler().GetAwaiter().GetResult();
			scheduler.Start().GetAwaiter().GetResult();

			// reschedule reports already in database
			rescheduleReports();
		}

		/// <summary>
		/// Clears the field after shutdown, so a second call does nothing and scheduling calls need
		/// StartScheduler again.
		/// </summary>
		public void ShutDownScheduler()
		{
			if (scheduler != null) 
			{
				scheduler.Shutdown ().GetAwaiter().GetResult();
				scheduler = null;
			}
		}

		/// <summary>
		/// The row is inserted first because its generated Id forms the job keys. A report with Id
		/// 42 on weekdays gets jobs 42.0 to 42.4 in the current user's group, all sharing one job
		/// data map.
		/// </summary>
		public ScheduledReport scheduleReport(ScheduledReportOptions options)
		{
			string username = HttpContext.Current.User.Identity.Name;
			string storageBasePath = HttpContext.Current.Server.MapPath(AppConstants.TemplateUploadDir);

			// save to database to obtain id
			ScheduledReport sr = createScheduledReport (options, username);

			try
			{
				JobDataMap jobData = CreateJobDataMap(options, username, storageBasePath);

				IList<CronScheduleBuilder> builders = new ReportTrigger(options).buildCronScheduleBuilders (options.Schedule);
				int triggerId = 0;
				// create jobs and triggers

				foreach (CronScheduleBuilder builder in builders)
				{
					IJobDetail job = JobBuilder.Create<RunReportJob>()
						.WithIdentity(sr.Id + "." + triggerId, username)
						.UsingJobData(jobData)
						.Build();

					ITrigger trigger = TriggerBuilder.Create()
						.WithIdentity(sr.Id + ".trigger.." + triggerId, username)
						.ForJob(job.Key)
						.WithSchedule(builder)
						.Build();

					++triggerId;

					// schedule report job with quartz
					scheduler.ScheduleJob(job, trigger).GetAwaiter().GetResult();
				}

			}
			catch (Exception ex) 
			{
				// On any failure, removes the jobs already scheduled together with the row, then
				// rethrows the caught exception.
				try
				{
					deleteScheduledReport (sr.Id);
				}
				catch (Exception)
				{
					// the schedule can't be rebuilt to find its jobs, so none was made: only the row goes
					deleteScheduledReportDb (sr.Id);
				}
				throw ex;
			}

			return sr;
		}


		/// <summary>
		/// Inserts the row and reads it back in one batch, with SCOPE_IDENTITY selecting the Id
		/// made by this insert. Returns null if no row comes back; leaving early still disposes the
		/// connection through using.
		/// </summary>
		protected ScheduledReport createScheduledReport (ScheduledReportOptions options, string owner)
		{
			ScheduledReport sr = null;

			using (SqlConnection conn = new SqlConnection (connStr ())) 
			{
				conn.Open ();

				SqlCommand cmd= conn.CreateCommand ();
				cmd.CommandText = string.Format("INSERT INTO {0} ({1}, {2}, {3}, {4}) VALUES ({5}, {6}, {7}, {8}); " +
					"SELECT * FROM {0} WHERE + {9} = SCOPE_IDENTITY();",
					SCHEDULED_REPORT_TABLE, 
					SCHEDULED_REPORT_OPTIONS,  SCHEDULED_REPORT_OWNER,  SCHEDULED_REPORT_NAME, 	SCHEDULED_REPORT_TEMPLATE_ID, 
					PARAM_SCHEDULED_REPORT_OPTIONS, PARAM_SCHEDULED_REPORT_OWNER, PARAM_SCHEDULED_REPORT_NAME, 	PARAM_SCHEDULED_REPORT_TEMPLATE_ID, 
					SCHEDULED_REPORT_ID);

				cmd.Parameters.Add(PARAM_SCHEDULED_REPORT_OPTIONS, SqlDbType.NVarChar);
				cmd.Parameters[PARAM_SCHEDULED_REPORT_OPTIONS].Value = AppUtil.SerializeToJson<ScheduledReportOptions> (options);

				cmd.Parameters.Add(PARAM_SCHEDULED_REPORT_OWNER, SqlDbType.NVarChar);
				cmd.Parameters[PARAM_SCHEDULED_REPORT_OWNER].Value = owner;

				cmd.Parameters.Add(PARAM_SCHEDULED_REPORT_NAME, SqlDbType.NVarChar);
				cmd.Parameters[PARAM_SCHEDULED_REPORT_NAME].Value = options.Schedule.name;

				cmd.Parameters.Add(PARAM_SCHEDULED_REPORT_TEMPLATE_ID, SqlDbType.Int);
				cmd.Parameters[PARAM_SCHEDULED_REPORT_TEMPLATE_ID].Value = options.TemplateId;

				SqlDataReader rdr;
				// Inserts hold a lock on the shared instance while executing, so two inserts
				// through this class never run at once.
				lock(_instance)
				{
					rdr = cmd.ExecuteReader();
				}

				rdr.Read();
				if (! rdr.HasRows)
				{
					return null;
				}

				sr = readScheduledReport(rdr);
				rdr.Close();

				conn.Close ();
			}

			return sr;
		}


		/// <summary>
		/// Builds a ScheduledReport from the current reader row. A NULL Name stays unset, and each
		/// variable's PossibleVals is cleared after the options JSON is deserialized.
		/// </summary>
		private ScheduledReport readScheduledReport(SqlDataReader rdr)
		{
			ScheduledReport sr = new ScheduledReport ();

			sr.Id = (int)rdr [SCHEDULED_REPORT_ID];
			sr.Owner = (string)rdr [SCHEDULED_REPORT_OWNER];
			if (rdr [SCHEDULED_REPORT_NAME] != null && rdr [SCHEDULED_REPORT_NAME] != DBNull.Value) 
			{
				sr.Name = (string)rdr [SCHEDULED_REPORT_NAME];
			}

			string json = (string)rdr [SCHEDULED_REPORT_OPTIONS];
			sr.Options = AppUtil.DeserializeFromJson<ScheduledReportOptions> (json);

			foreach (ReportVariable v in sr.Options.variables)
			{
				v.PossibleVals = null;
			}

			return sr;
		}


		/// <summary>
		/// Returns null and changes nothing when no row has this id. The new builders are made
		/// before the row is written, so an invalid schedule throws with the database and the jobs
		/// untouched.
		/// </summary>
		public ScheduledReport updateScheduledReport (int id, ScheduledReportOptions options)
		{
			ScheduledReport oldReport = null;
			ScheduledReport newReport = null;

			oldReport = getScheduledReport (id);

			if (oldReport != null) 
			{
				// the jobs stay in the owner's group, where deleteScheduledReport finds them
				string username = oldReport.Owner;
				string storageBasePath = HttpContext.Current.Server.MapPath(AppConstants.TemplateUploadDir);

				JobDataMap jobData = CreateJobDataMap (options, username, storageBasePath);

				IList<CronScheduleBuilder> builders = new ReportTrigger (options).buildCronScheduleBuilders (options.Schedule);

				// save new options to database, once they are known to make a schedule
				newReport = updateScheduledReportDb (id, options);

				// delete every original job and trigger, also those the new schedule has no counterpart for
				int oldJobs = new ReportTrigger (oldReport.Options).buildCronScheduleBuilders (oldReport.Options.Schedule).Count;
				// Replacing an old weekdays schedule (five jobs) with an everyday one (one job)
				// deletes 42.0 to 42.4, then the loop below schedules only 42.0. Deleting a job in
				// Quartz also removes its triggers.
				for (int oldId = 0; oldId < oldJobs; ++oldId)
				{
					scheduler.DeleteJob (new JobKey (oldReport.Id + "." + oldId, username)).GetAwaiter().GetResult();
				}

				int triggerId = 0;
				// Job indexes restart at 0, matching the keys deleteScheduledReport will rebuild
				// from the new options.
				foreach(CronScheduleBuilder builder in builders)
				{
					// create new job from old id
					IJobDetail job = JobBuilder.Create<RunReportJob>()
						.WithIdentity (oldReport.Id + "." + triggerId, username)
						.UsingJobData (jobData)
						.Build ();

					// delete origianl job and trigger
					scheduler.DeleteJob (job.Key).GetAwaiter().GetResult();

					ITrigger trigger = TriggerBuilder.Create()
						.WithIdentity(oldReport.Id + ".trigger." + triggerId, username)
						.ForJob(job.Key)
						.WithSchedule(builder)
						.Build();

					// schedule report job with quartz
					scheduler.ScheduleJob(job, trigger).GetAwaiter().GetResult();
	
					++triggerId;
				}
			}

			return newReport;
		}

		/// <summary>
		/// Changes only Options and Name; Owner and TemplateId keep their stored values. Returns
		/// the reread row, or null if it no longer exists.
		/// </summary>
		private ScheduledReport updateScheduledReportDb(int id, ScheduledReportOptions options)
		{
			using (SqlConnection conn = new SqlConnection (connStr ())) 
			{
				conn.Open ();

				SqlCommand cmd= conn.CreateCommand ();
				cmd.CommandText = string.Format("UPDATE {0} SET {1}={3}, {5}={6} WHERE {2}={4};",
					SCHEDULED_REPORT_TABLE, SCHEDULED_REPORT_OPTIONS, SCHEDULED_REPORT_ID, PARAM_SCHEDULED_REPORT_OPTIONS, PARAM_SCHEDULED_REPORT_ID,
					SCHEDULED_REPORT_NAME, PARAM_SCHEDULED_REPORT_NAME);

				cmd.Parameters.Add(PARAM_SCHEDULED_REPORT_NAME, SqlDbType.NVarChar);
				cmd.Parameters[PARAM_SCHEDULED_REPORT_NAME].Value = options.Schedule.name;

				cmd.Parameters.Add(PARAM_SCHEDULED_REPORT_OPTIONS, SqlDbType.NVarChar);
				cmd.Parameters[PARAM_SCHEDULED_REPORT_OPTIONS].Value = AppUtil.SerializeToJson<ScheduledReportOptions> (options);

				cmd.Parameters.Add(PARAM_SCHEDULED_REPORT_ID, SqlDbType.Int);
				cmd.Parameters[PARAM_SCHEDULED_REPORT_ID].Value = id;

				cmd.ExecuteNonQuery ();
				conn.Close ();
			}

			return getScheduledReport (id);
		}


		/// <summary>
		/// Loads every row ordered by Name, and returns an empty list when the table is empty.
		/// </summary>
		public IList<ScheduledReport> getScheduledReports()
		{
			List<ScheduledReport> reports = new List<ScheduledReport> (); 

			using (SqlConnection conn = new SqlConnection (connStr ()))
			{
				conn.Open ();

				SqlCommand cmd = conn.CreateCommand ();
				cmd.CommandText = string.Format ("SELECT * FROM {0} ORDER BY {1};", SCHEDULED_REPORT_TABLE, SCHEDULED_REPORT_NAME);

				SqlDataReader rdr = cmd.ExecuteReader ();

				while (rdr.Read()) 
				{
					ScheduledReport sr = readScheduledReport (rdr);
					reports.Add (sr);
				}
				rdr.Close ();

				conn.Close ();
			}
			return reports;
		}


		/// <summary>
		/// Rows are numbered by Name, and those with startIndex &lt; RowNum &lt; startIndex +
		/// pageSize + 1 are returned. For example, startIndex 20 and pageSize 10 give until 31,
		/// rows 21 to 30 and PageNum 2. pageSize must not be zero, as PageNum divides by it.
		/// </summary>
		public PagedResult<ScheduledReport> getScheduledReportsPaged(int pageSize, int startIndex)
		{
			PagedResult<ScheduledReport> res = new PagedResult<ScheduledReport> ();
			res.PageSize = pageSize;

			List<ScheduledReport> data = new List<ScheduledReport> (); 
			res.Data = data;

			using (SqlConnection conn = new SqlConnection (connStr ()))
			{
				conn.Open ();
				SqlCommand cmd = conn.CreateCommand ();
				int until = startIndex + pageSize+1;

				// First query to get the total number of items.
				cmd.CommandText = string.Format("SELECT COUNT(*) AS Rows FROM {0}", SCHEDULED_REPORT_TABLE);
				SqlDataReader rdr = cmd.ExecuteReader();
				int rows = 0;

				while (rdr.Read ()) 
				{
					rows = (int)rdr ["Rows"];
				}
				res.TotalNumItems = rows;
				res.PageNum = startIndex / pageSize;

				rdr.Close ();

				// Second query to get just the entrants we are looking for
				cmd.CommandText = string.Format ("SELECT * FROM " +
					"(SELECT ROW_NUMBER() OVER (ORDER BY {1}) AS RowNum, * FROM " +
					"{0}) AS RowConstrainedResult " +
					"WHERE RowNum > {2} AND RowNum < {3} " +
					"ORDER BY RowNum;", SCHEDULED_REPORT_TABLE, SCHEDULED_REPORT_NAME, startIndex, until);
				
				rdr = cmd.ExecuteReader ();
				while (rdr.Read()) 
				{
					ScheduledReport sr = readScheduledReport (rdr);
					data.Add(sr);
				}
				rdr.Close ();

				conn.Close();
			}

			return res;
		}


		/// <summary>
		/// Returns null when no row matches the id.
		/// </summary>
		public ScheduledReport getScheduledReport (int id)
		{
			ScheduledReport sr;

			using (SqlConnection conn = new SqlConnection (connStr ())) 
			{
				conn.Open ();

				SqlCommand cmd= conn.CreateCommand ();
				cmd.CommandText = string.Format("SELECT * FROM {0} WHERE + {1}={2};", SCHEDULED_REPORT_TABLE, SCHEDULED_REPORT_ID, PARAM_SCHEDULED_REPORT_ID);

				cmd.Parameters.Add(PARAM_SCHEDULED_REPORT_ID, SqlDbType.Int);
				cmd.Parameters[PARAM_SCHEDULED_REPORT_ID].Value = id;
				SqlDataReader rdr = cmd.ExecuteReader();

				rdr.Read();
				if (! rdr.HasRows)
				{
					return null;
				}

				sr = readScheduledReport(rdr);
				rdr.Close();

				conn.Close ();
			}

			return sr;
		}

		/// <summary>
		/// Does nothing when the row is gone. Rebuilds the builder list from the stored options
		/// only to count the job keys; each key comes from a job built without data, and DeleteJob
		/// on it also drops its trigger. The row is deleted after the jobs.
		/// </summary>
		public void deleteScheduledReport(int id)
		{
			ScheduledReport report = getScheduledReport(id);
			if (report != null)
			{
				string username = report.Owner;
				IList<CronScheduleBuilder> builders = new ReportTrigger (report.Options).buildCronScheduleBuilders (report.Options.Schedule);
				int triggerId = 0;
				foreach(CronScheduleBuilder builder in builders)
				{
					// build the job key of each scheduled job
					IJobDetail job = JobBuilder.Create<RunReportJob> ()
						.WithIdentity (report.Id + "." + triggerId, username)
						.Build();

					scheduler.DeleteJob (job.Key).GetAwaiter().GetResult();
					++triggerId;
				}
				deleteScheduledReportDb (id);
			}
		}

		/// <summary>
		/// Removes only the table row and leaves any Quartz jobs in place.
		/// </summary>
		private void deleteScheduledReportDb(int id)
		{
			using (SqlConnection conn = new SqlConnection (connStr ())) 
			{
				conn.Open ();
				SqlCommand cmd= conn.CreateCommand ();
				cmd.CommandText = string.Format("DELETE FROM {0} WHERE {1}={2};", SCHEDULED_REPORT_TABLE, SCHEDULED_REPORT_ID, PARAM_SCHEDULED_REPORT_ID);

				cmd.Parameters.Add(PARAM_SCHEDULED_REPORT_ID, SqlDbType.Int);
				cmd.Parameters[PARAM_SCHEDULED_REPORT_ID].Value = id;
				cmd.ExecuteNonQuery ();
				conn.Close ();
			}
		}

		/// <summary>
		/// Recreates each stored report's jobs and triggers with the same key scheme as
		/// scheduleReport, so later updates and deletes find them. A stored schedule that fails to
		/// build throws and stops the remaining reports from being scheduled.
		/// </summary>
		private void rescheduleReports()
		{
			IList<ScheduledReport> reports = getScheduledReports ();
			// The mapped path is read once, since it is the same for every report.
			string storageBasePath = TemplateUploadPath;

			foreach (ScheduledReport report in reports)
			{
				ScheduledReportOptions options = report.Options;
				string username = report.Owner;

				JobDataMap jobData = CreateJobDataMap(options, username, storageBasePath);

				IList<CronScheduleBuilder> builders = new ReportTrigger (options).buildCronScheduleBuilders (options.Schedule);
				int triggerId = 0;

				foreach (CronScheduleBuilder builder in builders)
				{
					// create jobs and triggers
					IJobDetail job = JobBuilder.Create<RunReportJob>()
						.WithIdentity(report.Id + "." + triggerId, username)
						.UsingJobData(jobData)
						.Build();

					ITrigger trigger = TriggerBuilder.Create()
						.WithIdentity(report.Id + ".trigger." + triggerId, username)
						.ForJob(job.Key)
						.WithSchedule(builder)
						.Build();

					++triggerId;

					// schedule report job with quartz
					scheduler.ScheduleJob(job, trigger).GetAwaiter().GetResult();
				}
			}
		}


		/// <summary>
		/// Every job of a report gets this map, which carries the options, the owner name and the
		/// template folder path under fixed string keys.
		/// </summary>
		private static JobDataMap CreateJobDataMap(ScheduledReportOptions options, 
			string userName, 
			string storageBasePath)
		{

			JobDataMap data = new JobDataMap (); 
			data.Add ("reportOptions", options);
			data.Add ("userName", userName);
			data.Add ("storageBasePath", storageBasePath);
			return data;
		}

	}
}
