/*
 * Serves the configuration properties over HTTP: a GET returns the current ConfigProps from
 * ConfigManager.Instance and a POST passes a posted ConfigProps to it, both under the
 * "ConfigAdmin" CustomAuthorize attribute.
 */
using obviLor.Controllers.Managers;
using obviLor.Filters;
using obviLor.Models;
using System.Web.Http;

namespace obviLor.Controllers
{
    public class AdminController : BaseApiController
    {
        [CustomAuthorize("ConfigAdmin")]
        [Route("api/admin/getConfigProps"), HttpGet]
        public IHttpActionResult GetConfigProps()
        {
            ConfigProps c = ConfigManager.Instance.GetConfigProps();
            return this.Ok(c);
        }

        [CustomAuthorize("ConfigAdmin")]
        [Route("api/admin/updateConfigProps"), HttpPost]
        public IHttpActionResult UpdateConfigProps(ConfigProps configProps)
        {
            // No result from SetConfigProps is read; the action answers 200 with an empty body
            // once the call returns.
            ConfigManager.Instance.SetConfigProps(configProps);
            return Ok();
        }
    }
}
