/*
 * An HTTP API under api/users that lists, creates, imports from Active Directory, updates,
 * re-roles, deactivates and reactivates application users through the inherited AppUserManager and
 * AppRoleManager. The ConfigManager.Instance.UseAD flag splits the actions: local creation,
 * password changes and (de)activation are refused in AD mode, and AD import is refused outside it.
 * Update hands off to ModifyRoles when roles are supplied, so a role change made through Update
 * also goes through that action's own-account and capability checks. Each response is built by
 * GetUserReturnModel, which looks up the user's role names on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using Microsoft.AspNet.Identity;
using obviLor.Models;
using System.DirectoryServices.AccountManagement;
using obviLor.Filters;
using obviLor.Exceptions;
using System.Web.Http.Description;
using log4net;
using System.Web.Http.Controllers;
using System.IO;
using Quartz;
using Quartz.Impl;
using obviLor.Controllers.Managers;
using Swashbuckle.Swagger.Annotations;

namespace obviLor.Controllers
{
    [RoutePrefix("api/users")]
    public class UsersController : BaseApiController
    {
        [Route("")]
        [HttpGet]
        [CustomAuthorize("GetAllUsers")]
        public PagedResult<UserReturnModel> GetAllUsers([FromUri] int pageSize = 50, [FromUri] int startIndex = 0)
        {
            // Users are ordered by name before Skip/Take so the pages are stable. ToList loads
            // only this page, and GetUserReturnModel then runs in memory, costing one role lookup
            // per user.
            var users = AppUserManager.Users.OrderBy(u => u.UserName).Skip(startIndex).Take(pageSize).ToList().Select(GetUserReturnModel);
            // The total is a second query over every user, not only this page.
            var numUsers = AppUserManager.Users.Count();
            // PageNum uses integer division. With startIndex 120 and pageSize 50 it is 2, and a
            // pageSize of 0 throws DivideByZeroException.
            return new PagedResult<UserReturnModel>()
            {
                TotalNumItems = numUsers,
                PageNum = startIndex/pageSize,
                PageSize = pageSize,
                Data = users
            };

        }

        [Route("")]
        [HttpPost]
        [CustomAuthorize("CreateUsers")]
        public async Task<IHttpActionResult> Create(CreateUserBindingModel model)
        {
            if (ConfigManager.Instance.UseAD)
            {
                return this.BadRequest("Cannot create users while in Active Directory Mode");
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Role capability is checked before the user is created, so a forbidden role request
            // stores nothing.
            if (model.Roles != null && model.Roles.Any() && !await UserHasCapability("AssignUserRoles"))
            {
                throw new BetterHttpResponseException(HttpStatusCode.Forbidden);
            }

            // GetUserFromBindingModel also copies the username into Email. Update later relies on
            // that match.
            ApplicationUser user = GetUserFromBindingModel(model);

            // Once CreateAsync succeeds the user is stored, so a failure in the role step below
            // returns an error while the user already exists.
            IdentityResult result = await AppUserManager.CreateAsync(user, model.Password);

            if (!result.Succeeded)
            {
                return GetErrorResult(result);
            }

            // A request without a roles list makes a user without roles.
            result = await AppUserManager.AddToRolesAsync(user.Id, model.Roles?.ToArray() ?? new string[0]);

            if (!result.Succeeded)
            {
                return GetErrorResult(result);
            }

            return Created(GetUserReturnModel(user));
        }

        [Route("addAD")]
        [HttpPost]
        [CustomAuthorize("CreateUsers")]
        public async Task<IHttpActionResult> AddAD(AddADUsersModel model)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            if (!ConfigManager.Instance.UseAD)
            {
                throw CapabilityException("Cannot add AD users when AD mode is turned off.");
            }

            // ADMgr decides which of the requested ids become users. The response lists only the
            // users it returns.
            var newUsers = ADMgr.Instance.addAllADUsers(model.UserIds, model.IsAdmin, AppUserManager);

            List<UserReturnModel> userReturnModels = new List<UserReturnModel>();
            foreach (ApplicationUser u in newUsers)
            {
                userReturnModels.Add(GetUserReturnModel(u));
            }

            return Created(userReturnModels.ToArray());
        }



        [Route("update")]
        [HttpPut]
        [CustomAuthorize("UpdateUsers")]
        public async Task<IHttpActionResult> Update(UserBindingModel model)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            ApplicationUser user = await AppUserManager.FindByIdAsync(model.Id);
            if ((user.Email != null && user.Email.Equals(user.UserName) && user.Email != model.Email) ||
                (model.Username != null && !string.IsNullOrWhiteSpace(model.Username) && user.UserName != model.Username))
                return BadRequest("Cannot change username");

            // Deactivated users are rejected before any password or profile change is made.
            if (!user.Activated)
                return BadRequest("Cannot modify deactivated user");

            //change password
            if (!string.IsNullOrEmpty(model.Password))
            {
                // The AD check runs only when a password is supplied, so profile-only updates
                // still work in AD mode.
                if (ConfigManager.Instance.UseAD)
                {
                    return this.BadRequest("Cannot modify password while in Active Directory Mode");
                }

                IdentityResult result = await AppUserManager.ChangePasswordAsync(user.Id, model.Password);
                if (!result.Succeeded)
                    return GetErrorResult(result);
            }
                
            // These fields are overwritten as sent, so a missing name in the request clears the
            // stored one.
            user.FirstName = model.FirstName;
            user.LastName = model.LastName;
            user.Email = model.Email;

            var updateResult = await AppUserManager.UpdateAsync(user);
            if (!updateResult.Succeeded)
                return GetErrorResult(updateResult);

            // A null Roles list leaves roles alone, but an empty list is passed on and removes
            // every current role. The response then comes from ModifyRoles.
            if (model.Roles != null)
                return await ModifyRoles(model.Id, model.Roles.ToArray());

            return Ok(GetUserReturnModel(user));
        }

        [Route("{id:guid}/roles")]
        [HttpPut]
        [CustomAuthorize]
        public async Task<IHttpActionResult> ModifyRoles(string id, string[] roles)
        {
            bool canAssign = await UserHasCapability("AssignUserRoles");
            bool canRemove = await UserHasCapability("RemoveUserRoles");

            var user = await AppUserManager.FindByIdAsync(id);
            // currentRoles is a deferred query. The Except calls below run it when ToArray is
            // reached.
            var userRoles = user.Roles.Select(r => r.RoleId);
            var currentRoles = AppRoleManager.Roles.Where(r => userRoles.Contains(r.Id)).Select(r => r.Name);
            // The two differences drive everything below. With current {Admin, Viewer} and
            // requested {Viewer, Editor}, Editor is added and Admin removed.
            var rolesToAdd = roles.Except(currentRoles).ToArray();
            var rolesToRemove = currentRoles.Except(roles).ToArray();
            //if any roles are added to or removed from the user, check to see if that is their own id
            if (rolesToAdd.Length != 0 || rolesToRemove.Length != 0)
            {
                string currentId = User.Identity.GetUserId();
                // The self-check applies only when something would change, so resending your own
                // unchanged roles succeeds.
                if (id == currentId)
                    throw new InvalidOperationException("Cannot change your own role");
            }

            // Each capability is needed only for its own direction. A caller who can only assign
            // may add roles but not remove any.
            if ((!canAssign && rolesToAdd.Length != 0) || (!canRemove && rolesToRemove.Length != 0))
            {
                throw new BetterHttpResponseException(HttpStatusCode.Forbidden);
            }

            IdentityResult result = await AppUserManager.AddToRolesAsync(id, rolesToAdd);
            if (!result.Succeeded)
                return GetErrorResult(result);

            // Additions are applied before removals. If removal fails, the additions stay in
            // place.
            result = await AppUserManager.RemoveFromRolesAsync(id, rolesToRemove);
            if (!result.Succeeded)
                return GetErrorResult(result);

            // The user is fetched again so the response reflects the roles after both changes.
            var reloaded = await AppUserManager.FindByIdAsync(id);

            return Ok(GetUserReturnModel(reloaded));
        }

        [Route("{id:guid}/deactivate")]
        [HttpPut]
        [CustomAuthorize("DeactivateUsers")]
        public async Task<IHttpActionResult> Deactivate(string id)
        {
            if (ConfigManager.Instance.UseAD)
            {
                return this.BadRequest("Cannot deactivate users while in Active Directory Mode");
            }

            string currentId = User.Identity.GetUserId();
            // Callers cannot deactivate their own account. Activate has no matching check, since a
            // deactivated caller is not expected to reach it.
            if (id == currentId)
                throw new InvalidOperationException("Cannot deactivate yourself");
            var user = await AppUserManager.FindByIdAsync(id);
            user.Activated = false;
            var result = await AppUserManager.UpdateAsync(user);
            if (!result.Succeeded)
                return GetErrorResult(result);

            return Ok();
        }

        [Route("{id:guid}/activate")]
        [HttpPut]
        [CustomAuthorize("ReactivateUsers")]
        public async Task<IHttpActionResult> Activate(string id)
        {
            if (ConfigManager.Instance.UseAD)
            {
                return this.BadRequest("Cannot activate users while in Active Directory Mode");
            }

            var user = await AppUserManager.FindByIdAsync(id);
            user.Activated = true;
            var result = await AppUserManager.UpdateAsync(user);
            if (!result.Succeeded)
                return GetErrorResult(result);

            return Ok();
        }

        private UserReturnModel GetUserReturnModel(ApplicationUser user)
        {
            return new UserReturnModel
            {
                Id = user.Id,
                Active = user.Activated,
                Username = user.UserName,
                Email = user.Email,
                FirstName = user.FirstName,
                LastName = user.LastName,
                Roles = AppUserManager.GetRoles(user.Id)
            };
        }

        private ApplicationUser GetUserFromBindingModel(UserBindingModel model)
        {
            return new ApplicationUser()
            {
                UserName = model.Username,
                FirstName = model.FirstName,
                LastName = model.LastName,
                Email = model.Username,
            };
        }
    }
}
