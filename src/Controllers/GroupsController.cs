/*
 * Serves group listing, creation and deletion under api/groups through GroupMgr.Instance. Creation
 * and deletion are refused with 400 when ConfigManager.Instance.UseAD is set, while listing is not
 * gated on that flag.
 */
using Microsoft.AspNet.Identity;
using obviLor.Controllers.Managers;
using obviLor.Filters;
using obviLor.Models;
using System.Threading.Tasks;
using System.Web.Http;

namespace obviLor.Controllers
{
    [RoutePrefix("api/groups")]
    public class GroupsController : BaseApiController
    {
        
        [Route(""), HttpGet, CustomAuthorize("GetAllGroups")]
        public PagedResult<GroupModel> GetAllGroups([FromUri] int pageSize = 50, [FromUri]int startIndex = 0)
        {
            // Absent query values default to pageSize 50 and startIndex 0; the trailing true is
            // passed to GroupMgr as given.
            return GroupMgr.Instance.getGroupsPaged(pageSize, startIndex, true);
        }
        
        [Route(""), HttpPost, CustomAuthorize("CreateGroups")]
        public async Task<IHttpActionResult> Create(GroupModel model)
        {
            // Check if we're in Active Directory Mode
            if (ConfigManager.Instance.UseAD)
            {
                return BadRequest("Cannot create groups while in Active Directory Mode");
            }

            await GroupMgr.Instance.createGroup(model, true);

            // The response carries the same model object that was passed to createGroup.
            return Created(model);
        }

        /// <summary>
        /// The route only matches ids in GUID form, so other values never reach this action.
        /// </summary>
        [Route("{id:guid}/deleteGroup"), HttpPut, CustomAuthorize("DeleteGroups")]
        public async Task<IHttpActionResult> DeleteGroup(string id)
        {
            // Check if we're in Active Directory Mode
            if (ConfigManager.Instance.UseAD)
            {
                return BadRequest("Cannot delete groups while in Active Directory Mode");
            }

            // deleteGroup is not awaited and its return value is not read, so Ok follows as soon
            // as the call returns.
            GroupMgr.Instance.deleteGroup(id);

            return Ok();
        }
    }
}
