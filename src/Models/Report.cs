/*
 * A generated report: source template, Guid, output format, owner, time, whether it was scheduled,
 * sharing settings and an HttpError slot for a failure.
 */
using System;
using System.Web.Http;

namespace obviLor.Models
{
    public class Report
    {
        public int Id { get; set; }
        public int TemplateId { get; set; }
        public string Name { get; set; }
        public string Guid { get; set; }
        public string OutputFormat { get; set; }
        public string Owner { get; set; }
        public DateTime Timestamp { get; set; }
        public bool Scheduled { get; set; }
        public bool isPrivate { get; set; }
        public Permissions[] Permissions { get; set; }
        public HttpError Error { get; set; }
    }
}
