/*
 * A single listing endpoint under api/members picks its source from ConfigManager.Instance.UseAD,
 * using ADMgr when set and MemberMgr otherwise. The query text, the group and user flags and the
 * size (default 100) are passed through unchanged.
 */
using obviLor.Controllers.Managers;
using obviLor.Filters;
using obviLor.Models;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Claims;
using System.Web.Http;

namespace obviLor.Controllers
{
    [RoutePrefix("api/members")]
    public class MembersController : BaseApiController
    {
        [Route(""), HttpGet, CustomAuthorize]
        public IEnumerable<MemberModel> GetAllMembers(string queryParam, bool getGroups, bool getUsers, int size = 100)
        {
            if (ConfigManager.Instance.UseAD)
            {
                return ADMgr.Instance.getMembers(queryParam, getGroups, getUsers, size);
            }
            else
            {
                // Only the MemberMgr path gets the extra true argument.
                return MemberMgr.Instance.getMembers(queryParam, getGroups, getUsers, size, true);
            }
        }

    }
}
