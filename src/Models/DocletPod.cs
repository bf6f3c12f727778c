/*
 * Names a doclet and the POD file, by name and path, that holds it.
 */
namespace obviLor.Models
{
    public class DocletPod
    {
        public string DocletName { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
    }
}
