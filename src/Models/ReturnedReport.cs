/*
 * A report's bytes together with the Guid that names it.
 */
namespace obviLor.Models
{
    public class ReturnedReport
    {
        public string Guid { get; set; }
        public byte[] Data { get; set; }
    }
}
