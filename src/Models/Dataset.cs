/*
 * A data payload as bytes together with the Uri it goes with.
 */
namespace obviLor.Models
{
    public class Dataset
    {
        public byte[] Data { get; set; }
        public string Uri { get; set; }
    }
}
