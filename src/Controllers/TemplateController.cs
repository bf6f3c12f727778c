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
    /// Offers templates the way PodController offers POD files.
    /// </summary>
    public class TemplateController : BriveDorController
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TemplateController));

        /// <summary>
        /// Returns a list of all the templates and folders in a disk location.
        /// </summary>
        /// <param name="path">The path to the templates, relative to the template directory</param>
        /// <returns>List of Templates</returns>
        [Route("api/getTemplates")]
        [HttpGet]
        [CustomAuthorize]
        [SwaggerResponse(HttpStatusCode.OK, Type = typeof(IEnumerable<Template>))]
        public IHttpActionResult GetTemplates([FromUri] string path = "")
        {
            if (!TemplateMgr.Instance.PathExists(path)) return NotFound();
            bool hasPermForAction = PermissionMgr.Instance.UserHasPermissionTemplate(path, User.Identity.GetUserId(), PermissionEnum.READ);
            if (!hasPermForAction)
                throw CapabilityException("User does not have permissions to read on given folder.");

            var templates = TemplateMgr.Instance.getTemplates(path, deep: true, purify: true);
            return Ok(templates);
        }

        /// <summary>
        /// Retrieves the list of Templates based on the path using paging
        /// </summary>
        /// <param name="path">The path to the templates, relative to the template directory</param>
        /// <param name="pageSize">page size</param>
        /// <param name="startIndex">the offset</param>
        /// <returns>Templates</returns>
        [Route("api/getTemplatesPage")]
        [HttpGet]
        [CustomAuthorize]
        [ResponseType(typeof(PagedResult<Template>))]
        [SwaggerResponse(HttpStatusCode.OK, Type = typeof(PagedResult<Template>))]
        public IHttpActionResult GetTemplatesPaged([FromUri] string path = "", [FromUri] int pageSize = 20, [FromUri] int startIndex = 0)
        {
            if (!TemplateMgr.Instance.PathExists(path)) return NotFound();
            bool hasPermForAction = PermissionMgr.Instance.UserHasPermissionTemplate(path, User.Identity.GetUserId(), PermissionEnum.READ);
            if (!hasPermForAction)
                throw CapabilityException("User does not have permissions to read on given folder.");

            var templates = TemplateMgr.Instance.getTemplatesPaged(path, deep: true, pageSize: pageSize, startIndex: startIndex, purify: true);
            return Ok(templates);
        }

        /// <summary>
        /// Creates a new (blank) template at the database level only. It will not be active
        /// until the data for it is updated via file upload.
        /// </summary>
        /// <param name="template">A CreateTemplate dto that contains metadata about the Template to create.</param>
        /// <returns>Returns a CreateTemplateResult, which includes the created Id.</returns>
        [Route("api/createTemplate")]
        [HttpPost]
        [CustomAuthorize]
        [SwaggerResponse(HttpStatusCode.OK, Type = typeof(CreateTemplateResult))]
        public async Task<IHttpActionResult> CreateTemplate(CreateTemplate template)
        {
            bool hasPermForAction = PermissionMgr.Instance.UserHasPermissionTemplate(template.Path, User.Identity.GetUserId(),
                PermissionEnum.WRITE);
            if (!hasPermForAction)
                throw CapabilityException("User does not have permissions to write on given folder.");
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            var storedTemplate = await TemplateMgr.Instance.createTemplate(template, true);
            return Ok(storedTemplate);
        }

        /// <summary>
        /// Retrieves Template metadata based on its Id.
        /// </summary>
        /// <param name="id">Template Id</param>
        /// <returns>Template</returns>
        [Route("api/getTemplate/{id}")]
        [HttpGet]
        [CustomAuthorize]
        public Template GetTemplate(int id)
        {
            bool hasPermForAction = PermissionMgr.Instance.UserHasPermissionTemplate(id, User.Identity.GetUserId(), PermissionEnum.READ);
            if (!hasPermForAction)
                throw CapabilityException("User does not have permissions to read on given template.");

            return TemplateMgr.Instance.getTemplate(id, deep: true, purify: true);
        }

        /// <summary>
        /// Upload the file contents of a Template, which must already exist in the database.
        /// </summary>
        /// <param name="id">The Id of the Template for which to upload file contents.</param>
        /// <param name="replace">Whether to replace the file contents if already uploaded</param>
        /// <returns></returns>
        [Route("api/uploadTemplate/{id}")]
        [HttpPost]
        [CustomAuthorize]
        [SwaggerResponse(HttpStatusCode.OK, Description = "File upload successful")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, "Error uploading file")]
        public async Task<IHttpActionResult> PostTemplate(int id, [FromUri] bool replace = false)
        {
            bool hasPermForAction = PermissionMgr.Instance.UserHasPermissionByTemplateOnFolder(
                id, User.Identity.GetUserId(), PermissionEnum.WRITE);

            if (!hasPermForAction)
                throw CapabilityException("User does not have permissions to write on given folder.");

            if (!Request.Content.IsMimeMultipartContent())
            {
                throw new BetterHttpResponseException(HttpStatusCode.UnsupportedMediaType);
            }

            if (id <= 0) throw new ArgumentOutOfRangeException(nameof(id), id, "id must be greater than 0");

            var template = TemplateMgr.Instance.getTemplate(id, false, false);
            if (template == null) throw new ArgumentException("template with provided id does not exist");

            string storageBasePath = Path.Combine(TemplateUploadPath, template.Path);
            if (!storageBasePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                storageBasePath = storageBasePath + Path.DirectorySeparatorChar;
            }
            var fi = new FileInfo(storageBasePath);
            fi.Directory?.Create();

            Task clearTask = null;
            string filePath = storageBasePath + template.Name;
            bool exists = File.Exists(filePath);
            if (exists)
            {
                if (!replace) throw new InvalidDataException("file already exists; use replace flag when uploading to proceed anyway");
                File.Move(filePath, filePath + ".old");
                clearTask = TemplateMgr.Instance.ClearTemplateMetadata(template.Id);
            }
            var streamProvider = new RenamingMultipartFormDataStreamProvider(storageBasePath, template.Name);

            TemplateMgr.Instance.setTemplateProcessing(id, true);
            if (clearTask != null) await clearTask;
            try {
                // a failed read of the upload restores the replaced file like a failed processing
                var sc = handlerForMultiPartWithCRLF();
                await sc.ReadAsMultipartAsync(streamProvider);
                await TemplateMgr.Instance.processTemplate(id);
                if (exists & replace) File.Delete(filePath + ".old");
            }
            catch (Exception) {
                if (exists & replace)
                {
                    File.Delete(filePath);
                    File.Move(filePath + ".old", filePath);
                    await TemplateMgr.Instance.processTemplate(id);
                }
                else
                {
                    TemplateMgr.Instance.deleteTemplate(id);
                    File.Delete(filePath);
                }
                throw;
            }
            if (exists & replace) await TemplateMgr.Instance.MarkAsModified(id);
            return Ok();
        }

        [Route("api/checkTemplate/{id}")]
        [HttpGet]
        [CustomAuthorize]
        [SwaggerResponse(HttpStatusCode.OK, Description = "Template is finished processing")]
        [SwaggerResponse(HttpStatusCode.Accepted, Description = "Template is still processing")]
        public IHttpActionResult checkTemplate(int id)
        {
            if (TemplateMgr.Instance.checkTemplate(id))
            {
                return Ok();
            }
            else
            {
                return StatusCode(HttpStatusCode.Accepted);
            }
        }

        /// <summary>
        /// Rename or move a Template
        /// </summary>
        /// <param name="template">Template to be updated</param>
        /// <returns>The updated template</returns>
        [Route("api/updateTemplate")]
        [HttpPost]
        [CustomAuthorize]
        [SwaggerResponse(HttpStatusCode.OK, Type = typeof(Template))]
        public IHttpActionResult UpdateTemplate(Template template)
        {
            bool hasPermForAction = PermissionMgr.Instance.UserHasPermissionTemplate(template.Id, User.Identity.GetUserId(), PermissionEnum.WRITE);
            if (!hasPermForAction)
                throw CapabilityException("User does not have permissions to write on given template.");
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var stored = TemplateMgr.Instance.getTemplate(template.Id, false, false);
            var result = TemplateMgr.Instance.updateTemplate(template);
            if (stored != null && (stored.Path != template.Path || stored.Name != template.Name))
            {
                if (stored.IsDirectory)
                    TemplateMgr.Instance.moveTemplateFolderEntries(stored.Path + stored.Name + "/", template.Path + template.Name + "/");
                MoveStored(Path.Combine(TemplateUploadPath, stored.Path, stored.Name), Path.Combine(TemplateUploadPath, template.Path, template.Name), stored.IsDirectory);
            }
            return Ok(result);
        }

        /// <summary>
        /// Update the permissions for a template.
        /// </summary>
        /// <param name="template">Contains the permissions for the template</param>
        /// <returns></returns>
        [Route("api/updateTemplatePermissions")]
        [HttpPost]
        [CustomAuthorize]
        public IHttpActionResult updateTemplatePermissions(WrappedPermission template)
        {
            int templateId = Int32.Parse(template.Id);
            bool hasPermForAction = PermissionMgr.Instance.UserHasPermissionTemplate(templateId, User.Identity.GetUserId(), PermissionEnum.WRITE) || User.IsInRole("Admin");
            if (!hasPermForAction)
                throw CapabilityException("User does not have permissions to write on given template.");

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // checks the users that are obtained for AD and assigns the appropriate User resource ids to them
            if (ConfigManager.Instance.UseAD)
            {
                ADMgr.Instance.checkADPermissions(template, AppUserManager);
            }
            TemplateMgr.Instance.updateTemplatePermissions(template);

            return Ok(template);
        }

        /// <summary>
        /// Download a template.
        /// </summary>
        /// <param name="id">Id of template to download.</param>
        /// <returns></returns>
        [Route("api/downloadTemplate/{id}")]
        [HttpGet]
        [CustomAuthorize]
        public IHttpActionResult DownloadTemplate(int id)
        {
            bool hasPermForAction = PermissionMgr.Instance.UserHasPermissionTemplate(id, User.Identity.GetUserId(), PermissionEnum.READ);
            if (!hasPermForAction)
                throw CapabilityException("User does not have permissions to read on given template.");

            var template = TemplateMgr.Instance.getTemplate(id, false, false);

            string pathToFile = Path.Combine(TemplateUploadPath, template.Path, template.Name);
            return new FileResult(pathToFile, null);
        }

        /// <summary>
        /// Streams one or more templates into a zip for downloading
        /// </summary>
        /// <param name="ids">ids of templates to be zipped and downloaded</param>
        /// <returns>HttpResponseMessage</returns>
        [Route("api/downloadTemplates")]
        [HttpGet]
        [CustomAuthorize]
        public HttpResponseMessage DownloadMultipleTemplates([FromUri] int[] ids)
        {
            if (ids == null) throw new ArgumentNullException(nameof(ids));
            foreach (int id in ids)
            {
                bool hasPermForAction = PermissionMgr.Instance.UserHasPermissionTemplate(id, User.Identity.GetUserId(), PermissionEnum.READ);
                if (!hasPermForAction)
                    throw CapabilityException("User does not have permissions to read on given template.");
            }

            var fileList = ids.Select(id =>
            {
                var template = TemplateMgr.Instance.getTemplate(id, false, false);
                var fileName = Path.Combine(TemplateUploadPath, template.Path, template.Name);
                return Tuple.Create(fileName, template.Name);
            });
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = ZipStream(fileList) };
        }

        /// <summary>
        /// Delete an empty template folder.
        /// </summary>
        /// <param name="id">Id of the folder to delete</param>
        /// <returns></returns>
        [Route("api/deleteTemplateDirectory/{id}")]
        [HttpDelete]
        [CustomAuthorize]
        public async Task<IHttpActionResult> DeleteTemplateDirectory(int id)
        {
            bool hasPermForAction = PermissionMgr.Instance.UserHasPermissionTemplate(id, User.Identity.GetUserId(), PermissionEnum.WRITE);
            if (!hasPermForAction)
                throw CapabilityException("User does not have permissions to write on given template.");

            await TemplateMgr.Instance.deleteDirectory(id);
            return Ok();
        }

        /// <summary>
        /// Delete a template.
        /// </summary>
        /// <param name="id">Id of the template to delete</param>
        /// <returns></returns>
        [Route("api/deleteTemplate/{id}")]
        [HttpDelete]
        [CustomAuthorize]
        public IHttpActionResult DeleteTemplate(int id)
        {
            bool hasPermForAction = PermissionMgr.Instance.UserHasPermissionTemplate(id, User.Identity.GetUserId(), PermissionEnum.WRITE);
            if (!hasPermForAction)
                throw CapabilityException("User does not have permissions to write on given template.");

            var template = TemplateMgr.Instance.getTemplate(id, false, false);
            TemplateMgr.Instance.deleteTemplate(id);
            File.Delete(Path.Combine(TemplateUploadPath, template.Path, template.Name));

            return Ok();
        }

        /// <summary>
        /// Retrieves a list of all the template paths.
        /// </summary>
        /// <returns></returns>
        [Route("api/getTemplatePaths")]
        [HttpGet]
        [CustomAuthorize]
        public IEnumerable<string> GetTemplatePaths()
        {
            return TemplateMgr.Instance.getTemplatePaths();
        }

        /// <summary>
        /// Fills the select values of the given templates' variables.
        /// </summary>
        [Route("api/templateVarVals")]
        [HttpPost]
        [CustomAuthorize]
        public Template[] TemplateVarVals(Template[] templates)
        {
            try
            {
                ReportMgr.Instance.populateTemplateSelectVals(templates);
                return templates;
            }
            catch (Exception)
            {
                return templates;
            }
        }
    }
}
