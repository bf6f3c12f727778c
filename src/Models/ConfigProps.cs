/*
 * Application settings: folders for reports and uploads, mail settings, and the UseAD switch with
 * its ADDomain and ADContainer.
 */
namespace obviLor.Models
{
    public class ConfigProps
    {
        public string ReportsDir { get; set; }
        public string UploadsDir { get; set; }
        public EmailConfig Email { get; set; }
        public bool UseAD { get; set; }
        public string ADDomain { get; set; }
        public string ADContainer { get; set; }
    }
}
