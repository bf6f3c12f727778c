/*
 * Web API result that streams a file from disk with status 200, using the given content type or
 * one inferred from the file's extension.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace obviLor.Controllers
{
    public class FileResult : IHttpActionResult
    {
        private readonly string _filePath;
        private readonly string _contentType;

        public FileResult(string filePath, string contentType = null)
        {
            if (filePath == null) throw new ArgumentNullException("filePath");

            _filePath = filePath;
            _contentType = contentType;
        }

        public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            // The file is opened when the result executes, not at construction, so a missing file
            // throws at that point.
            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StreamContent(File.OpenRead(_filePath))
            };
            // Example: with no explicit type, ".pdf" gets MimeMapping's type for that extension,
            // and unknown extensions get application/octet-stream.
            var contentType = _contentType ?? System.Web.MimeMapping.GetMimeMapping(Path.GetExtension(_filePath)); 
            response.Content.Headers.ContentType =
                new MediaTypeHeaderValue(contentType);
            return Task.FromResult(response);
        }
        
    }

}
