/*
 * Turns a report's schedule settings into a list of Quartz cron schedule builders, one for each
 * job the caller will create. Only the hour and minute of the parsed time are used. Each mode adds
 * its builders in a fixed order, and callers key jobs by each builder's index, so the same
 * schedule must always yield the same count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using log4net;
using System.DirectoryServices.AccountManagement;
using System.Data.SqlClient;
using System.Data.Sql;
using obviLor.Models;
using Quartz;

namespace obviLor.Controllers.Managers
{
	public class ReportTrigger
	{
		private ScheduledReportOptions options;


		public ReportTrigger(ScheduledReportOptions options)
		{
			this.options = options;
		}

		public IList<CronScheduleBuilder> buildCronScheduleBuilders (ReportSchedule schedule)
		{
			IList<CronScheduleBuilder> builders = new List<CronScheduleBuilder>();

			// DateTime.Parse throws on an unparsable time; a value such as "14:30" gives hour 14
			// and minute 30.
			DateTime time = DateTime.Parse (schedule.time);
			switch (schedule.ModeValue) 
			{
				case ReportSchedule.Mode.daily:
					// Weekdays mode yields five separate builders, Monday to Friday, so five jobs
					// instead of one.
					if (schedule.daily.SelectionValue == Daily.Days.everyday)
					{
						// once a day

						builders.Add (CronScheduleBuilder.DailyAtHourAndMinute(time.Hour, time.Minute));
					}
					else
					{
						// weekdays

						buildWeekDays (builders, time.Hour, time.Minute);
					}
					break;
				case ReportSchedule.Mode.weekly:

					buildWeeklyOnDays (builders, time.Hour, time.Minute, schedule.weekly);
					break;
				case ReportSchedule.Mode.monthly:

					buildMonthly (builders, time.Hour, time.Minute, schedule.monthly);
					break;

				case ReportSchedule.Mode.advanced:

					// An invalid advanced expression throws here, before any builder is added.
					CronExpression cron = new CronExpression(schedule.advanced.cron);
					builders.Add (CronScheduleBuilder.CronSchedule (cron));
					break;
			}
						
			// A mode not matched by any case returns an empty list, so no jobs get scheduled.
			return builders;
		}


		private void buildWeekDays(IList<CronScheduleBuilder> builders, int hour, int minute)
		{
			builders.Add (CronScheduleBuilder.WeeklyOnDayAndHourAndMinute (DayOfWeek.Monday, hour, minute));
			builders.Add (CronScheduleBuilder.WeeklyOnDayAndHourAndMinute (DayOfWeek.Tuesday, hour, minute));
			builders.Add (CronScheduleBuilder.WeeklyOnDayAndHourAndMinute (DayOfWeek.Wednesday, hour, minute));
			builders.Add (CronScheduleBuilder.WeeklyOnDayAndHourAndMinute (DayOfWeek.Thursday, hour, minute));
			builders.Add (CronScheduleBuilder.WeeklyOnDayAndHourAndMinute (DayOfWeek.Friday, hour, minute));
		}

		private void buildWeeklyOnDays (IList<CronScheduleBuilder> builders, int hour, int minute, Weekly weekly)
		{
			// Collects the checked days in Sunday-to-Saturday order, then copies them into an
			// array of exact length; with Sunday and Wednesday checked, len is 2 and days holds
			// those two.
			DayOfWeek[] tmp = new DayOfWeek[7];
			int len = 0;
			if (weekly.sun) 
			{
				tmp [len++] = DayOfWeek.Sunday;
			}
			if (weekly.mon) 
			{
				tmp [len++] = DayOfWeek.Monday;
			}
			if (weekly.tue) 
			{
				tmp [len++] = DayOfWeek.Tuesday;
			}
			if (weekly.wed) 
			{
				tmp [len++] = DayOfWeek.Wednesday;
			}
			if (weekly.thu) 
			{
				tmp [len++] = DayOfWeek.Thursday;
			}
			if (weekly.fri) 
			{
				tmp [len++] = DayOfWeek.Friday;
			}
			if (weekly.sat) 
			{
				tmp [len++] = DayOfWeek.Saturday;
			}

			DayOfWeek[] days = new DayOfWeek[len];
			for (int i = 0; i < len; ++i) 
			{
				days [i] = tmp [i];
			}

			// With no day checked nothing is added, and the report gets no jobs.
			if (len > 0)
			{
				builders.Add (CronScheduleBuilder.AtHourAndMinuteOnGivenDaysOfWeek(hour, minute, days));
			}

		}


		private void buildMonthly (IList<CronScheduleBuilder> builders, int hour, int minute, Monthly monthly)
		{
			switch (monthly.SelectionValue) 
			{
				case Monthly.MonthlySelection.date:
					// build date

					builders.Add (CronScheduleBuilder.MonthlyOnDayAndHourAndMinute (monthly.date.date, hour, minute));
					break;
				case Monthly.MonthlySelection.day:
					// build day: the (weekNumValue + 1)th weekday dayValue (1 Sunday to 7 Saturday) of the month

					string day = monthly.day.dayValue + "#" + (monthly.day.weekNumValue + 1);
					// Quartz day-of-week n#k means the kth such day of the month: hour 9, minute
					// 30, dayValue 6 and weekNumValue 2 give "0 30 9 ? * 6#3", the third Friday at
					// 09:30.
					builders.Add (CronScheduleBuilder.CronSchedule ("0 " + minute + " " + hour + " ? * " + day));
					break;
			}
		}

	}
}
