/*
 * Request to create a template or, with IsDirectory, a folder, named Name at Path.
 */
namespace obviLor.Models
{
    public class CreateTemplate
    {
        public string Path { get; set; }
        public string Name { get; set; }
        public bool IsDirectory { get; set; }
    }
}
