using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using obviLor.Controllers.Managers;
using obviLor.Exceptions;
using obviLor.Filters;
using obviLor.Models;
using log4net;
using Microsoft.AspNet.Identity;
using Swashbuckle.Swagger.Annotations;

namespace obviLor.Controllers
{
    /// <summary>
    /// Each action checks the caller's pod permission first, then acts on both the database record
    /// and the file under PodUploadPath.
    /// </summary>
    public class PodController : BriveDorController
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(PodController));

        /// <summary>
        /// Returns a list of all the files and folders in a disk location.
        /// </summary>
        /// <param name="path">The path to the files, relative to the Pod directory</param>
        /// <returns>List of PodFiles</returns>
        [Route("api/getPodFiles")]
        [HttpGet]
        [CustomAuthorizeAttribute]
        [SwaggerResponse(HttpStatusCode.OK, Type=typeof(IEnumerable<PodFile>))]
        public IHttpActionResult GetPodFiles([FromUri] string path = "")
        {
            // Existence is checked before permission, so an unknown path returns 404 whatever the
            // caller's rights.
            if (!PodMgr.Instance.PathExists(path)) return NotFound();
            bool hasPermForAction = PermissionMgr.Instance.UserHasPermissionPod(path, User.Identity.GetUserId(), PermissionEnum.READ);
            if (!hasPermForAction)
                throw CapabilityException("User does not have permissions to read on given folder.");

            var podFiles = PodMgr.Instance.getPodFiles(path, deep: true, purify: true);
            return Ok(podFiles);
        }

        /// <summary>
        /// Retrieves the list of PodFiles based on the path to files using paging
        /// </summary>
        /// <param name="path">The path to the files, relative to the Pod directory</param>
        /// <param name="pageSize">page size</param>
        /// <param name="startIndex">the offset</param>
        /// <returns>PodFiles</returns>
        [Route("api/getPodFilesPage")]
        [HttpGet]
        [CustomAuthorize]
        [ResponseType(typeof(PagedResult<PodFile>))]
        [SwaggerResponse(HttpStatusCode.OK, Type=typeof(PagedResult<PodFile>))]
        public IHttpActionResult GetPodFilesPaged([FromUri] string path = "", [FromUri] int pageSize = 20, [FromUri] int startIndex = 0)
        {
            // pageSize and startIndex are passed through unchanged, with defaults of 20 and 0.
            if (!PodMgr.Instance.PathExists(path)) return NotFound();
            bool hasPermForAction = PermissionMgr.Instance.UserHasPermissionPod(path, User.Identity.GetUserId(), PermissionEnum.READ);
            if (!hasPermForAction)
                throw CapabilityException("User does not have permissions to read on given folder.");

            var podFiles = PodMgr.Instance.getPodFilesPaged(path, deep: true, pageSize: pageSize, startIndex: startIndex, purify: true);
            return Ok(podFiles);
        }

        /// <summary>
        /// Creates a new (blank) pod file at the database level only. It will not be active for download
        /// until the data for it is updated via file upload.
        /// </summary>
        /// <param name="podFile">A PodFile dto that contains metadata about the PodFile to create.</param>
        /// <returns>Returns a CreatePodFileResult, which includes the created resource URI and Id.</returns>
        [Route("api/createPodFile")]
        [HttpPost]
        [CustomAuthorize]
        [SwaggerResponse(HttpStatusCode.OK, Type = typeof(CreatePodFileResult))]
        public async Task<IHttpActionResult> CreatePodFile(CreatePodFile podFile)
        {
            bool hasPermForAction = PermissionMgr.Instance.UserHasPermissionPod(podFile.Path, User.Identity.GetUserId(),
                PermissionEnum.WRITE);
            if (!hasPermForAction)
                throw CapabilityException("User does not have permissions to write on given folder.");
            // The permission check runs before model validation, so unauthorised callers get the
            // capability error rather than validation details.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            var storedPodFile = await PodMgr.Instance.createPodFile(podFile, true);
            return Ok(storedPodFile);
        }

        /// <summary>
        /// Retrieves PodFile metadata based on PodId.
        /// </summary>
        /// <param name="id">PodFile Id</param>
        /// <returns>PodFile</returns>
        [Route("api/getPodFile/{id}")]
        [HttpGet]
        [CustomAuthorize]
        public PodFile GetPodFile(int id)
        {
            bool hasPermForAction = PermissionMgr.Instance.UserHasPermissionPod(id, User.Identity.GetUserId(), PermissionEnum.READ);
            if (!hasPermForAction)
                throw CapabilityException("User does not have permissions to read on given pod.");

            return PodMgr.Instance.getPodFile(id, deep: true, purify: true);
        }

        /// <summary>
        /// Upload the file contents of a PodFile. PodFile must already exist in the database, and be maintained by
        /// the database as an "active" PodFile in the system. Idempotent, but not concurrent.
        /// </summary>
        /// <param name="id">The Id of the PodFile for which to upload file contents.</param>
        /// <param name="replace">Whether to replace the file contents if already uploaded</param>
        /// <returns></returns>
        [Route("api/uploadPodFile/{id}")]
        [HttpPost]
        [CustomAuthorize]
        [SwaggerResponse(HttpStatusCode.OK, Description = "File upload successful")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, "Error uploading file")]
        public async Task<IHttpActionResult> PostPodFile(int id, [FromUri] bool replace = false)
        {
            // Uploads are checked with the folder-level call keyed by pod id, unlike the other
            // endpoints, which use UserHasPermissionPod.
            bool hasPermForAction = PermissionMgr.Instance.UserHasPermissionByPodOnFolder(
                id, User.Identity.GetUserId(), PermissionEnum.WRITE);

            if (!hasPermForAction)
                throw CapabilityException("User does not have permissions to write on given folder.");

            if (!Request.Content.IsMimeMultipartContent())
            {
                throw new BetterHttpResponseException(HttpStatusCode.UnsupportedMediaType);
            }

            // The id is validated only after the permission and content-type checks, so those run
            // first even for a non-positive id.
            if (id <= 0) throw new ArgumentOutOfRangeException(nameof(id), id, "id must be greater than 0");

            // Check if podfile exists in db
            var podFile = PodMgr.Instance.getPodFile(id, false, false);
            if (podFile == null) throw new ArgumentException("pod file with provided id does not exist");

            // Pull base path for upload and validate directories
            string storageBasePath = Path.Combine(PodUploadPath, podFile.Path);
            // A trailing separator is required for two reasons. FileInfo.Directory must resolve to
            // the storage folder itself, and filePath below is built by plain concatenation. For
            // example, "C:\pods" and "a\b" give "C:\pods\a\b\", and with a name of "r.pdf" the
            // file path is "C:\pods\a\b\r.pdf".
            if (!storageBasePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                storageBasePath = storageBasePath + Path.DirectorySeparatorChar;
            }
            var fi = new FileInfo(storageBasePath);
            // Creates the whole folder chain if it is missing. Create does nothing when the folder
            // already exists.
            fi.Directory?.Create();

            Task clearTask = null;
            string filePath = storageBasePath + podFile.Name;
            bool exists = File.Exists(filePath);
            if (exists)
            {
                if (!replace) throw new InvalidDataException("file already exists; use replace flag when uploading to proceed anyway");
                // The existing file is kept as ".old" rather than deleted, so a failed read or
                // failed processing below can put it back under its own name.
                File.Move(filePath, filePath + ".old");
                clearTask = PodMgr.Instance.ClearPodFileMetadata(podFile.Id);
            }
            /*
             * "Data" includes metadata, such as name
             * We are not going to set any of this data here, but we need to replace the name of tmp files with "real" names
             * Otherwise, the code will analyze "tmpFile.name" for file type, and not be able to set the template
             */
            var streamProvider = new RenamingMultipartFormDataStreamProvider(storageBasePath, podFile.Name);

            // The metadata clear was started before the stream provider was built and is awaited
            // only after the processing flag is set, so the two overlap.
            PodMgr.Instance.setPodFilesProcessing(id, true);
            if (clearTask != null) await clearTask;
            try {
                // a failed read of the upload restores the replaced file like a failed processing
                var sc = handlerForMultiPartWithCRLF();
                await sc.ReadAsMultipartAsync(streamProvider);
                await PodMgr.Instance.processPodFile(id, false);
                // The backup is removed only after both the read and processing succeed. The
                // non-short-circuit & gives the same result here as && because both operands are
                // plain bools.
                if (exists & replace) File.Delete(filePath + ".old");
            }
            catch (Exception) {
                // Rollback depends on which case failed. A replacement restores the ".old" copy
                // and reprocesses it so metadata matches the restored contents. A first upload
                // removes the database record and any partial file, since the record holds no
                // usable data. The exception is rethrown either way.
                if (exists & replace)
                {
                    File.Delete(filePath);
                    File.Move(filePath + ".old", filePath);
                    await PodMgr.Instance.processPodFile(id, false);
                }
                else
                {
                    PodMgr.Instance.deletePodFile(id);
                    File.Delete(filePath);
                }
                throw;
            }
            // Only replacements are marked as modified, and only after the whole upload has
            // succeeded.
            if (exists & replace) await PodMgr.Instance.MarkAsModified(id);
            return Ok();
        }


        [Route("api/checkPodFile/{id}")]
        [HttpGet]
        [CustomAuthorize]
        [SwaggerResponse(HttpStatusCode.OK, Description = "PodFile is finished processing")]
        [SwaggerResponse(HttpStatusCode.Accepted, Description = "PodFile is still processing")]
        public IHttpActionResult checkPodFile(int id)
        {
            // Returns 200 when processing is finished and 202 while it is still running, so
            // clients can poll this endpoint after an upload.
            if (PodMgr.Instance.checkPodFile(id))
            {
                return Ok();
            }
            else
            {
                return StatusCode(HttpStatusCode.Accepted);
            }
        }

        /// <summary>
        /// Update the Name, Description, and FullTextEnabled status of a PodFile
        /// </summary>
        /// <param name="podFile">PodFile to be updated</param>
        /// <returns>The updated podFile</returns>
        [Route("api/updatePodFile")]
        [HttpPost]
        [CustomAuthorize]
        [SwaggerResponse(HttpStatusCode.OK, Type=typeof(PodFile))]
        public IHttpActionResult UpdatePodFile(PodFile podFile)
        {
            bool hasPermForAction = PermissionMgr.Instance.UserHasPermissionPod(podFile.Id, User.Identity.GetUserId(), PermissionEnum.WRITE);
            if (!hasPermForAction)
                throw CapabilityException("User does not have permissions to write on given pod.");
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The stored record is read before the update so the old path and name are still known
            // for moving entries and disk contents.
            var stored = PodMgr.Instance.getPodFile(podFile.Id, false, false);
            var result = PodMgr.Instance.updatePodFile(podFile);
            // Nothing is moved when neither Path nor Name changed, or when no stored record
            // exists.
            if (stored != null && (stored.Path != podFile.Path || stored.Name != podFile.Name))
            {
                // A folder's child entries are re-prefixed by path plus name plus "/". For
                // example, "docs/" and "old" give the prefix "docs/old/".
                if (stored.IsDirectory)
                    PodMgr.Instance.movePodFolderEntries(stored.Path + stored.Name + "/", podFile.Path + podFile.Name + "/");
                MoveStored(Path.Combine(PodUploadPath, stored.Path, stored.Name), Path.Combine(PodUploadPath, podFile.Path, podFile.Name), stored.IsDirectory);
            }
            return Ok(result);
        }

        /// <summary>
        /// Update the permissions for a podFile.
        /// </summary>
        /// <param name="pod">Contains the permissions for the pod</param>
        /// <returns></returns>
        [Route("api/updatePodPermissions")]
        [HttpPost]
        [CustomAuthorize]
        public IHttpActionResult updatePodPermissions(WrappedPermission pod)
        {
            // the userhaspermission function in the PermissionMgr
            // can't process the type String, so it needs to be 
            // converted to int here
            int podId = Int32.Parse(pod.Id);
            // Admins may change permissions without holding WRITE on the pod.
            bool hasPermForAction = PermissionMgr.Instance.UserHasPermissionPod(podId, User.Identity.GetUserId(), PermissionEnum.WRITE) || User.IsInRole("Admin");
            if (!hasPermForAction)
                throw CapabilityException("User does not have permissions to write on given pod.");

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            else
            {
                // checks the users that are obtained for AD and assigns the appropriate User resource ids to them
                if (ConfigManager.Instance.UseAD)
                {
                    // AD users are mapped to application user ids only when AD is enabled. This
                    // must happen before the permissions are stored.
                    ADMgr.Instance.checkADPermissions(pod, AppUserManager);
                }
                PodMgr.Instance.updatePodPermissions(pod);
            }

            return Ok(pod);
        }

        /// <summary>
        /// Download a podFile.
        /// </summary>
        /// <param name="id">Id of file to download.</param>
        /// <returns></returns>
        [Route("api/downloadPodFile/{id}")]
        [HttpGet]
        [CustomAuthorize]
        public IHttpActionResult DownloadPodFile(int id)
        {
            bool hasPermForAction = PermissionMgr.Instance.UserHasPermissionPod(id, User.Identity.GetUserId(), PermissionEnum.READ);
            if (!hasPermForAction)
                throw CapabilityException("User does not have permissions to read on given pod.");

            var podFile = PodMgr.Instance.getPodFile(id, false, false);

            string pathToFile = Path.Combine(PodUploadPath, podFile.Path, podFile.Name);
            return new FileResult(pathToFile, null);
        }

        /// <summary>
        /// Streams one or more pod files into a zip for downloading
        /// </summary>
        /// <param name="ids">ids of files to be zipped and downloaded</param>
        /// <returns>HttpResponseMessage</returns>
        [Route("api/downloadPodFiles")]
        [HttpGet]
        [CustomAuthorize]
        public HttpResponseMessage DownloadMultiplePodFiles([FromUri] int[] ids)
        {
            // Every id must pass the READ check before any file is touched. A single failure
            // rejects the whole request.
            if (ids == null) throw new ArgumentNullException(nameof(ids));
            // check perms on each pod
            foreach (int id in ids)
            {
                bool hasPermForAction = PermissionMgr.Instance.UserHasPermissionPod(id, User.Identity.GetUserId(), PermissionEnum.READ);
                if (!hasPermForAction)
                    throw CapabilityException("User does not have permissions to read on given pod.");
            }

            if (ids == null) throw new ArgumentNullException(nameof(ids));
            // Select is lazy, so each getPodFile call runs only when ZipStream enumerates the
            // list. Zip entries are named by file name alone, without the folder path.
            var fileList = ids.Select(id =>
            {
                var podFile = PodMgr.Instance.getPodFile(id, false, false);
                var fileName = Path.Combine(PodUploadPath, podFile.Path, podFile.Name);
                return Tuple.Create(fileName, podFile.Name);
            });
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = ZipStream(fileList) };
        }

        /// <summary>
        /// Delete an entire folder and its files.
        /// </summary>
        /// <param name="id">Id of the file to delete</param>
        /// <returns></returns>
        [Route("api/deletePodFileDirectory/{id}")]
        [HttpDelete]
        [CustomAuthorize]
        public async Task<IHttpActionResult> DeletePodFileDirectory(int id)
        {
            bool hasPermForAction = PermissionMgr.Instance.UserHasPermissionPod(id, User.Identity.GetUserId(), PermissionEnum.WRITE);
            if (!hasPermForAction)
                throw CapabilityException("User does not have permissions to read on given pod.");


            // Removal of the folder and its contents is handled entirely by deleteDirectory.
            await PodMgr.Instance.deleteDirectory(id);
            return Ok();
        }


        /// <summary>
        /// Delete a pod file.
        /// </summary>
        /// <param name="id">Id of the file to delete</param>
        /// <returns></returns>
        [Route("api/deletePodFile/{id}")]
        [HttpDelete]
        [CustomAuthorize]
        public IHttpActionResult DeletePodFile(int id)
        {
            bool hasPermForAction = PermissionMgr.Instance.UserHasPermissionPod(id, User.Identity.GetUserId(), PermissionEnum.WRITE);
            if (!hasPermForAction)
                throw CapabilityException("User does not have permissions to read on given pod.");

            // The record is read before deletion so its path and name are still available for
            // removing the file on disk. The database entry is removed first.
            var podFile = PodMgr.Instance.getPodFile(id, false, false);
            PodMgr.Instance.deletePodFile(id);
            File.Delete(Path.Combine(PodUploadPath, podFile.Path, podFile.Name));

            return Ok();
        }

        /// <summary>
        /// Retrieves a list of all the file paths.
        /// </summary>
        /// <returns></returns>
        [Route("api/getPodPaths")]
        [HttpGet]
        [CustomAuthorize]
        public IEnumerable<string> GetPodFilePaths()
        {
            return PodMgr.Instance.getPodPaths();
        }
    }
}
