using System.Net.Http;
using System.Net.Http.Headers;

namespace obviLor.Controllers
{
    //Simple Derived class to force files to be renamted given a supplied 
    //name
    public class RenamingMultipartFormDataStreamProvider : MultipartFormDataStreamProvider
    {
        private readonly string _name;

        public RenamingMultipartFormDataStreamProvider(string path, string name) : base(path)
        {
            _name = name;
        }

        /// <summary>
        /// Every file part in the request is saved under this same name inside the root path.
        /// </summary>
        public override string GetLocalFileName(HttpContentHeaders headers)
        {
            return _name;
        }
    }
}
