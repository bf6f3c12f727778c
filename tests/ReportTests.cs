/*
 * Runs reports and report schedules through the API against a running stack, checking output text,
 * lists, paging, zips, deletion, access rights and timed firing. Each test uploads a fresh
 * template through NewTemplate, whose body prints the customer and region variables, and passes
 * values built by Variables, so a run's output can be compared with a fixed sentence. Schedules
 * are made through the Schedule helper as Admin, or directly as another user.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace obviLor.Tests
{
    [Collection("stack")]
    public class ReportTests
    {
        private readonly Stack stack;
        public ReportTests(Stack stack) { this.stack = stack; }

        /// <summary>
        /// Creates a uniquely named template at the root and uploads Files.Template into it, so its
        /// datasource reads dataUrl, or Data/orders.xml when null; returns the entry id.
        /// </summary>
        private int NewTemplate(string dataUrl = null)
        {
            var id = (int)Files.Create(stack.Admin, "template", "", stack.Unique("rt") + ".docx")["Id"];
            stack.Admin.Upload($"api/uploadTemplate/{id}", "t.docx", Files.Template(dataUrl));
            return id;
        }

        /// <summary>
        /// The template's two variables, customer typed text and region typed select; null values
        /// are passed when only the list is needed.
        /// </summary>
        private static object[] Variables(string customer, string region) => new object[]
        {
            new { Name = "customer", Value = customer, Type = "text" },
            new { Name = "region", Value = region, Type = "select" },
        };

        [Fact]
        public void RunReportWithVariablesAndMailIt()
        {
            var id = NewTemplate();
            var subject = stack.Unique("Report");
            // Mail is enabled, and the unique subject is later looked for in the SMTP sink's log
            // to show this run's mail went out.
            var run = stack.Admin.Post("api/runReport", new
            {
                TemplateId = id, OutputFormat = "pdf", variables = Variables("Contoso", "South"),
                email = new { Enabled = true, to = "boss@example.com", subject, body = "Here it is" },
            });
            Assert.Equal(id, (int)run["TemplateId"]);
            var guid = (string)run["Guid"];
            // checkReport must answer 200 for the run's GUID before the output is fetched; the
            // trimmed text shows Contoso and South put in place of the variables.
            stack.Admin.Get($"api/checkReport/{guid}");
            Assert.Equal("Invoice for Contoso in South.", stack.Admin.Http.GetStringAsync($"api/downloadReport/{guid}").Result.Trim());
            Assert.Contains(subject, stack.Service.Mails);
        }

        [Fact]
        public void AFailedRunReportsItsError()
        {
            // With the datasource pointed at missing.xml the run fails, and checkReport answers
            // 500 with a non-empty message, read under either key casing.
            var id = NewTemplate(Files.DataUrl("missing.xml"));
            var guid = (string)stack.Admin.Post("api/runReport", new { TemplateId = id, OutputFormat = "pdf", variables = Variables("A", "B") })["Guid"];
            var error = stack.Admin.Get($"api/checkReport/{guid}", HttpStatusCode.InternalServerError);
            Assert.False(string.IsNullOrEmpty((string)error["message"] ?? (string)error["Message"]));
            // An unknown GUID gives 404, and so does the GUID runReport still hands back for a
            // template id that doesn't exist.
            stack.Admin.Get($"api/checkReport/{Guid.NewGuid()}", HttpStatusCode.NotFound);
            var none = (string)stack.Admin.Post("api/runReport", new { TemplateId = 999999, OutputFormat = "pdf" })["Guid"];
            stack.Admin.Get($"api/checkReport/{none}", HttpStatusCode.NotFound);
        }

        [Fact]
        public void ReportsAreListedZippedAndDeleted()
        {
            var id = NewTemplate();
            var a = (string)stack.Admin.Post("api/runReport", new { TemplateId = id, OutputFormat = "html", variables = Variables("A", "North") })["Guid"];
            var b = (string)stack.Admin.Post("api/runReport", new { TemplateId = id, OutputFormat = "csv", variables = Variables("B", "South") })["Guid"];
            var all = stack.Admin.Get("api/getReports");
            // Runs made directly are listed with Scheduled false.
            Assert.Contains(all, r => (string)r["Guid"] == a && !(bool)r["Scheduled"]);
            var page = stack.Admin.Get("api/getReportsPage?pageSize=1&startIndex=0");
            // TotalNumItems is the full count, not the page size, and the page at startIndex 1
            // must match the unpaged list's second element, so both endpoints must sort alike.
            Assert.Equal(all.Count(), (int)page["TotalNumItems"]);
            Assert.Single(page["Data"]);
            var second = stack.Admin.Get("api/getReportsPage?pageSize=1&startIndex=1")["Data"];
            Assert.Equal(all[1]["Guid"], second.Single()["Guid"]);
            var zip = new ZipArchive(new MemoryStream(stack.Admin.Http.GetByteArrayAsync($"api/downloadReports?guids={a}&guids={b}").Result));
            Assert.Equal(2, zip.Entries.Count);
            stack.Admin.Delete($"api/deleteReport/{a}");
            Assert.DoesNotContain(stack.Admin.Get("api/getReports"), r => (string)r["Guid"] == a);
        }

        [Fact]
        public void ReportVarValsFillsSelectValuesFromTheData()
        {
            var id = NewTemplate();
            // reportVarVals takes an array of requests and answers in the same shape; region comes
            // back with PossibleVals filled from its datasource query, expected as North then
            // South.
            var filled = stack.Admin.Post("api/reportVarVals", new[] { new { TemplateId = id, variables = Variables(null, null) } });
            var region = filled[0]["variables"].First(v => (string)v["Name"] == "region");
            Assert.Equal(new[] { "North", "South" }, region["PossibleVals"].Select(v => (string)v));
        }

        [Fact]
        public void ListsAndSchedulesKeepToTheTemplateRights()
        {
            var (owner, ownerId) = stack.NewUser("Normal");
            var (other, _) = stack.NewUser("Normal");
            var secret = NewTemplate();
            // The template is private with all four rights for the owner only, so every check
            // below that the other user sees nothing rests on the template's rights.
            stack.Admin.Post("api/updateTemplatePermissions", new
            {
                Id = secret.ToString(), isPrivate = true, isSeparate = true,
                Permissions = new[] { new { Read = true, Run = true, Schedule = true, ReadGeneratedReport = true, User = new { Id = ownerId } } },
            });
            var daily = new { name = "secret", time = "23:00", ModeValue = "daily", daily = new { SelectionValue = "everyday" } };
            var guid = (string)owner.Post("api/runReport", new { TemplateId = secret, OutputFormat = "pdf", variables = Variables("A", "North") })["Guid"];
            var sid = (int)owner.Post("api/createReportSchedule", new { TemplateId = secret, OutputFormat = "pdf", variables = Variables("A", "North"), Schedule = daily })["Id"];
            Assert.Contains(owner.Get("api/getReports"), r => (string)r["Guid"] == guid);
            Assert.DoesNotContain(other.Get("api/getReports"), r => (string)r["Guid"] == guid);
            // The paged lists use pageSize 1000, so a visible item would fall on the first page.
            Assert.DoesNotContain(other.Get("api/getReportsPage?pageSize=1000")["Data"], r => (string)r["Guid"] == guid);
            Assert.Contains(owner.Get("api/getReportSchedules"), s => (int)s["Id"] == sid);
            Assert.DoesNotContain(other.Get("api/getReportSchedules"), s => (int)s["Id"] == sid);
            Assert.DoesNotContain(other.Get("api/getReportSchedulesPage?pageSize=1000")["Data"], s => (int)s["Id"] == sid);
            // the right on the template it names is not enough to take over another template's schedule
            other.Post($"api/updateReportSchedule/{sid}", new { TemplateId = NewTemplate(), OutputFormat = "pdf", variables = Variables("B", "South"), Schedule = daily }, HttpStatusCode.Forbidden);
            Assert.Equal(secret, (int)owner.Get($"api/getReportSchedule/{sid}")["Options"]["TemplateId"]);
            owner.Delete($"api/deleteReportSchedule/{sid}");
        }

        /// <summary>
        /// Creates a schedule as Admin with fixed pdf output and variables, asserts the given
        /// status and returns the stored schedule.
        /// </summary>
        private JToken Schedule(int templateId, object schedule, HttpStatusCode expect = HttpStatusCode.OK) =>
            stack.Admin.Post("api/createReportSchedule", new { TemplateId = templateId, OutputFormat = "pdf", variables = Variables("S", "North"), Schedule = schedule }, expect);

        [Fact]
        public void EachScheduleKindIsAccepted()
        {
            var id = NewTemplate();
            // One entry per form: daily every day or on weekdays, weekly on chosen days, monthly
            // on a date or a numbered weekday, and an advanced Quartz-style cron with a seconds
            // field.
            var kinds = new object[]
            {
                new { name = "daily", time = "10:15", ModeValue = "daily", daily = new { SelectionValue = "everyday" } },
                new { name = "weekdays", time = "10:15", ModeValue = "daily", daily = new { SelectionValue = "weekdays" } },
                new { name = "weekly", time = "07:00", ModeValue = "weekly", weekly = new { mon = true, fri = true } },
                new { name = "monthly date", time = "07:00", ModeValue = "monthly", monthly = new { SelectionValue = "date", date = new { date = 15 } } },
                new { name = "monthly day", time = "07:00", ModeValue = "monthly", monthly = new { SelectionValue = "day", day = new { weekNumValue = 1, dayValue = 3 } } },
                new { name = "fifth thursday", time = "07:00", ModeValue = "monthly", monthly = new { SelectionValue = "day", day = new { weekNumValue = 4, dayValue = 5 } } },
                new { name = "advanced", time = "07:00", ModeValue = "advanced", advanced = new { cron = "0 30 6 ? * MON-FRI" } },
            };
            foreach (var kind in kinds)
            {
                var sr = Schedule(id, kind);
                var read = stack.Admin.Get($"api/getReportSchedule/{(int)sr["Id"]}");
                // kind is typed object, so its name is read through JObject.FromObject; each
                // schedule is deleted right after its check.
                Assert.Equal(JObject.FromObject(kind)["name"], read["Options"]["Schedule"]["name"]);
                stack.Admin.Delete($"api/deleteReportSchedule/{(int)sr["Id"]}");
            }
            var before = stack.Admin.Get("api/getReportSchedules").Count();
            // a schedule that never fires is refused by the scheduler, and the stored row goes again
            Schedule(id, new { name = "never", time = "07:00", ModeValue = "advanced", advanced = new { cron = "0 0 0 1 1 ? 2000" } }, HttpStatusCode.InternalServerError);
            Assert.Equal(before, stack.Admin.Get("api/getReportSchedules").Count());
            Schedule(id, new { name = "unreadable", time = "07:00", ModeValue = "advanced", advanced = new { cron = "not a cron" } }, HttpStatusCode.InternalServerError);
            Assert.Equal(before, stack.Admin.Get("api/getReportSchedules").Count());
        }

        [Fact]
        public void SchedulesAreKeptUpdatedListedAndFireOnTime()
        {
            var id = NewTemplate();
            var sr = Schedule(id, new { name = "nightly", time = "23:00", ModeValue = "daily", daily = new { SelectionValue = "everyday" } });
            var sid = (int)sr["Id"];
            Assert.Equal("nightly", (string)sr["Name"]);
            Assert.Contains(stack.Admin.Get("api/getReportSchedules"), s => (int)s["Id"] == sid);
            var other = (int)Schedule(id, new { name = "another", time = "23:00", ModeValue = "daily", daily = new { SelectionValue = "everyday" } })["Id"];
            var all = stack.Admin.Get("api/getReportSchedules");
            // As with reports, the page at startIndex 1 must match the full list's second element,
            // and TotalNumItems equals its count.
            var second = stack.Admin.Get("api/getReportSchedulesPage?pageSize=1&startIndex=1");
            Assert.Equal(all.Count(), (int)second["TotalNumItems"]);
            Assert.Equal(all[1]["Id"], second["Data"].Single()["Id"]);
            stack.Admin.Delete($"api/deleteReportSchedule/{other}");

            // every second from now on
            stack.Admin.Post($"api/updateReportSchedule/{sid}", new
            {
                TemplateId = id, OutputFormat = "pdf", variables = Variables("Timed", "North"),
                Schedule = new { name = "every second", time = "23:00", ModeValue = "advanced", advanced = new { cron = "* * * * * ?" } },
            });
            // This state is the reference the refused update is compared with, by its whole JSON
            // text.
            var updated = stack.Admin.Get($"api/getReportSchedule/{sid}");
            // an update whose schedule can't be read is refused and changes nothing
            stack.Admin.Post($"api/updateReportSchedule/{sid}", new { TemplateId = id, OutputFormat = "pdf", variables = Variables("X", "South"), Schedule = new { name = "broken", time = "23:00", ModeValue = "advanced", advanced = new { cron = "not a cron" } } }, HttpStatusCode.InternalServerError);
            Assert.Equal(updated.ToString(), stack.Admin.Get($"api/getReportSchedule/{sid}").ToString());
            // The mode sent as the string advanced reads back as the number 3.
            Assert.Equal(3, (int)updated["Options"]["Schedule"]["ModeValue"]);
            Assert.Equal("every second", (string)updated["Name"]);
            JToken fired = null;
            // Polls every 500 ms, at most 60 times, so about 30 seconds, for a scheduled run of
            // this template.
            for (int i = 0; i < 60 && fired == null; i++, Thread.Sleep(500))
                fired = stack.Admin.Get("api/getReports").FirstOrDefault(r => (int)r["TemplateId"] == id && (bool)r["Scheduled"]);
            // Deleting before the assertion stops the schedule from firing further even if none
            // was seen.
            stack.Admin.Delete($"api/deleteReportSchedule/{sid}");
            Assert.NotNull(fired);
            // The fired run used the updated variables, so its output reads Timed and North.
            Assert.Equal("Invoice for Timed in North.", stack.Admin.Http.GetStringAsync($"api/downloadReport/{(string)fired["Guid"]}").Result.Trim());
            // A deleted schedule answers 500, not 404.
            stack.Admin.Get($"api/getReportSchedule/{sid}", HttpStatusCode.InternalServerError);
        }
    }
}
