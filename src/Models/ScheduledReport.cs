/*
 * A saved schedule: its id, owner, name and the options it runs with.
 */
namespace obviLor.Models
{
    public class ScheduledReport
    {
        public int Id { get; set; }
        public string Owner { get; set; }
        public string Name { get; set; }
        public ScheduledReportOptions Options { get; set; }
    }
}
