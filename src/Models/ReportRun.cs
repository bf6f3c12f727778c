/*
 * Links a report run's Guid to its template id.
 */
namespace obviLor.Models
{
    public class ReportRun
    {
        public string Guid { get; set; }
        public int TemplateId { get; set; }
    }
}
