/*
 * Web API authorization attribute that runs the standard checks first, then requires a signed-in
 * user who exists and is activated. When Capability is set, it also requires that one of the
 * user's roles grants that capability. Users, roles and their capabilities are read through the
 * OWIN context's user and role managers. A missing user id or a failed role lookup goes to the
 * unauthorized handler, and a missing capability yields 403 Forbidden with a fixed message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using obviLor.Controllers.Managers;
using obviLor.Models;
using Microsoft;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;

namespace obviLor.Filters
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class CustomAuthorizeAttribute : AuthorizeAttribute
    {
        /// <summary>
        /// Capability name to require; null or empty skips the role check entirely.
        /// </summary>
        public string Capability { get; set; }

        public CustomAuthorizeAttribute() : base()
        {
        }

        public CustomAuthorizeAttribute(string capability) : base()
        {
            Capability = capability;
        }

        public override void OnAuthorization(HttpActionContext actionContext)
        {
            base.OnAuthorization(actionContext);

            var owinContext = actionContext.Request.GetOwinContext();
            // A null id means the OWIN context carries no authenticated user identity.
            var userId = owinContext.Authentication.User.Identity.GetUserId();
            if (userId == null)
            {
                HandleUnauthorizedRequest(actionContext);
                return;
            }

            var userManager = owinContext.Get<ApplicationUserManager>();
            var user = userManager.FindById(userId);
            if (user == null || user.Activated == false)
            {
                HandleUnauthorizedRequest(actionContext);
            }

            if (Capability != null && Capability.Length > 0)
            {
                var roleManager = owinContext.Get<ApplicationRoleManager>();
                IList<string> roles = null;
                // A failure while reading the user's roles is treated as unauthorized rather than
                // propagated.
                try
                {
                    roles = userManager.GetRoles(userId);
                }
                catch
                {
                    HandleUnauthorizedRequest(actionContext);
                    return;
                }
                // All roles are loaded into memory, filtered to the user's role names, and their
                // capabilities flattened. For example, roles A{read} and B{read,write} give [read,
                // read, write]; duplicates do no harm to the Contains check.
                var capabilities = roleManager.Roles.ToList()
                    .Where(r => roles.Contains(r.Name))     // only check roles assigned to this user
                    .SelectMany(r => r.Capabilities)
                    .Select(c => c.Capability).ToList();

                // Comparison is exact, case-sensitive string equality.
                if (!capabilities.Contains(Capability))
                {
                    HandleForbiddenRequest(actionContext);
                }
            }
        }

        /// <summary>
        /// Virtual so subclasses can shape the 403 reply; assigning actionContext.Response stops
        /// the action from running.
        /// </summary>
        protected virtual void HandleForbiddenRequest(HttpActionContext actionContext)
        {
            actionContext.Response = actionContext.ControllerContext.Request.CreateErrorResponse(HttpStatusCode.Forbidden,
                "This user does not have the required permissions to perform this action.");
        }
    }
}
