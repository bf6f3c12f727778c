/*
 * Shared base for the API controllers. It gets the Identity user and role managers from the
 * request's OWIN context and maps upload folders to server paths. It builds zip downloads and
 * error responses, and moves stored files or folders. It checks permissions by gathering the
 * capability names of every role the current user holds. Those capabilities are cached in a field
 * after the first lookup, so later checks on the same controller instance reuse that list.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using System.Web.Http.Results;
using System.Collections.Generic;
using System.Linq;
using obviLor.BusinessLogic;
using obviLor.Models;
using obviLor.Exceptions;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using obviLor.Controllers.Managers;

namespace obviLor.Controllers
{
    public class BaseApiController : ApiController
    {
        private ApplicationUserManager _appUserManager = null;
        private ApplicationRoleManager _appRoleManager = null;

        private IEnumerable<string> _userCapabilities;
        protected ApplicationUserManager AppUserManager
        {
            get
            {
                // Uses the field when it is set, otherwise the manager registered in the OWIN
                // context for the current request.
                return _appUserManager ?? Request.GetOwinContext().Get<ApplicationUserManager>();
            }
        }

        protected ApplicationRoleManager AppRoleManager
        {
            get
            {
                return _appRoleManager ?? Request.GetOwinContext().Get<ApplicationRoleManager>();
            }
        }

        protected string PodUploadPath
        {
            get
            {
                // MapPath turns the app-relative directory into a physical path. It depends on
                // HttpContext.Current, so it only works while a request is being handled.
                return HttpContext.Current.Server.MapPath(AppConstants.PodUploadDir);
            }
        }

        protected string TemplateUploadPath
        {
            get
            {
                return HttpContext.Current.Server.MapPath(AppConstants.TemplateUploadDir);
            }
        }

        //Implicitly but still clear - THIS IS A CUSTOM HELPER
        protected internal CreatedNegotiatedContentResult<T> Created<T>(T content)
        {
            // Passes an empty location so a caller can return 201 with content without naming a
            // resource URI.
            return base.Created("", content);
        }

        protected StreamContent ZipStream(IEnumerable<Tuple<string, string>> files)
        {
            // Left undisposed on purpose, because the returned StreamContent reads from it and
            // disposes it along with the response.
            MemoryStream stream = new MemoryStream();

            // passing in the stream as leaveOpen to the ZipArchive constructor allows us to still use the stream after building the zip
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                if (files == null)
                    throw new ArgumentException("files is required to create a ZipStream");

                foreach (var item in files)
                {
                    string inputPath = item.Item1;
                    string nameInArchive = item.Item2;

                    zip.CreateEntryFromFile(inputPath, nameInArchive);
                }
            }

            // Rewinds only after the archive is disposed, because the zip's central directory is
            // written on disposal. Without the rewind the response would read from the end and
            // send nothing.
            stream.Seek(0, SeekOrigin.Begin);

            var zippedStreamContent = new StreamContent(stream);
            zippedStreamContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

            return zippedStreamContent;
        }

        /// <summary>
        /// Moves what is stored under a renamed or moved entry, a file's upload or a folder's
        /// directory, creating the target directory as an upload does. Nothing stored, nothing moved.
        /// </summary>
        protected static void MoveStored(string from, string to, bool isDirectory)
        {
            // Picks the existence check that matches the entry kind, so moving something that was
            // never stored returns quietly instead of throwing.
            if (isDirectory ? !Directory.Exists(from) : !File.Exists(from))
                return;
            // Creates any missing parent folders of the target, since File.Move and Directory.Move
            // throw when the destination's parent is absent.
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            if (isDirectory)
                Directory.Move(from, to);
            else
                File.Move(from, to);
        }

        /// <summary>
        /// Returns null on success, so callers can return the result only when it is non-null. A
        /// null IdentityResult maps to 500 and a failed one to 400.
        /// </summary>
        protected IHttpActionResult GetErrorResult(IdentityResult result)
        {
            if (result == null)
            {
                return InternalServerError();
            }

            if (!result.Succeeded)
            {
                if (result.Errors != null)
                {
                    foreach (string error in result.Errors)
                    {
                        // The empty key attaches each Identity error to the model as a whole
                        // rather than to a field.
                        ModelState.AddModelError("", error);
                    }
                }

                if (ModelState.IsValid)
                {
                    // No ModelState errors are available to send, so just return an empty BadRequest.
                    return BadRequest();
                }

                return BadRequest(ModelState);
            }

            return null;
        }

        protected async Task<IEnumerable<string>> GetUserCapabilities()
        {
            // Per-instance cache: the role lookup and capability query run at most once while the
            // field stays non-null.
            if (_userCapabilities != null)
                return _userCapabilities;

            // Get roles for user.
            IList<string> userRoles = await this.AppUserManager.GetRolesAsync(User.Identity.GetUserId());

            // ToList loads all roles into memory before filtering by the user's role names. A
            // capability shared by several roles appears once per role.
            _userCapabilities = this.AppRoleManager.Roles.ToList().Where(
                    r => userRoles.Contains(r.Name)
                    ).SelectMany(r => r.Capabilities).Select(c => c.Capability).ToList();
            return _userCapabilities;
        }

        protected async Task<bool> UserHasCapability(string capability)
        {
            // Exact, case-sensitive match against the cached list.
            return (await GetUserCapabilities()).Contains(capability);
        }

        protected BetterHttpResponseException CapabilityException(string details)
        {
            // Returned rather than thrown, so the caller decides when to throw. The 403 body is
            // the fixed message followed by details.
            return new BetterHttpResponseException(Request.CreateErrorResponse(HttpStatusCode.Forbidden, "This user does not have the required permissions to perform this action. " + details));
        }

        protected override void Dispose(bool disposing)
        {
        }
    }
}
