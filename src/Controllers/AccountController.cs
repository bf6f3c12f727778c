/*
 * Serves the account endpoints under api/account: cookie sign-in and sign-out, registration of the
 * first user, reading and editing the caller's profile, and password change and reset. Each action
 * uses AppUserManager to find and update users. Sign-in and sign-out also go through the OWIN
 * authentication manager of the current request. Later actions read the caller's id from
 * User.Identity, which the sign-in cookie supplies. Password reset takes two calls: ForgotPassword
 * mails a token inside a link, and ResetPassword redeems that token together with the email
 * address.
 */
using obviLor.Exceptions;
using obviLor.Filters;
using obviLor.Models;
using obviLor.Controllers.Managers;
using Microsoft.AspNet.Identity;
using System;
using System.DirectoryServices.AccountManagement;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Linq;
using System.Configuration;

namespace obviLor.Controllers
{
    [RoutePrefix("api/account")]
    public class AccountController : BaseApiController
    {
        /// <summary>
        /// Role given to the single account that Register creates.
        /// </summary>
        private const string ADMIN_ROLE = "Admin";

        /// <summary>
        /// Resolved from the current request's OWIN context on every access, so it is only usable
        /// while an action is running.
        /// </summary>
        private Microsoft.Owin.Security.IAuthenticationManager Authentication
        {
            get { return Request.GetOwinContext().Authentication; }
        }

        /// <summary>
        /// Signs a user in with the authentication cookie. The password is checked locally, or against the
        /// directory in directory mode; unknown users, wrong passwords and deactivated accounts are refused.
        /// </summary>
        [AllowAnonymous]
        [Route("login")]
        [HttpPost]
        public async Task<IHttpActionResult> Login(LoginBindingModel model)
        {
            if (model == null || string.IsNullOrEmpty(model.Username) || string.IsNullOrEmpty(model.Password))
                return BadRequest("A user name and a password are required.");

            // The local store is searched in both modes, so a directory account with no local user
            // record cannot sign in.
            var user = await AppUserManager.FindByNameAsync(model.Username);
            bool passwordOk = false;
            if (user != null)
            {
                if (ConfigManager.Instance.UseAD)
                {
                    // The directory check uses the configured domain and container, and the
                    // locally stored password plays no part.
                    using (var context = new PrincipalContext(ContextType.Domain, ConfigManager.Instance.ADDomain, ConfigManager.Instance.ADContainer))
                    {
                        passwordOk = context.ValidateCredentials(model.Username, model.Password);
                    }
                }
                else
                {
                    passwordOk = await AppUserManager.CheckPasswordAsync(user, model.Password);
                }
            }

            // An unknown user leaves passwordOk false, so this check also keeps the Activated read
            // below from touching a null user. Unknown names and wrong passwords get the same 401
            // message.
            if (!passwordOk)
                throw new BetterHttpResponseException(Request.CreateErrorResponse(HttpStatusCode.Unauthorized, "The user name or password is incorrect."));
            if (!user.Activated)
                throw new BetterHttpResponseException(Request.CreateErrorResponse(HttpStatusCode.Forbidden, "This account is deactivated."));

            // The identity is built with Startup.AuthenticationType, the same type that Logout
            // signs out.
            var identity = await AppUserManager.CreateIdentityAsync(user, Startup.AuthenticationType);
            Authentication.SignIn(identity);
            return Ok();
        }

        [Route("logout")]
        [CustomAuthorize("Lout")]
        [HttpPost]
        public IHttpActionResult Logout()
        {
            Authentication.SignOut(Startup.AuthenticationType);
            return Ok();
        }

        [Route("password")]
        [CustomAuthorize("ChangePassword")]
        [HttpPost]
        public async Task<IHttpActionResult> ChangePassword(ChangePasswordBindingModel model)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // A wrong old password or a rejected new one comes back as a failed IdentityResult,
            // not as an exception, and GetErrorResult turns it into the response.
            var result = await AppUserManager.ChangePasswordAsync(User.Identity.GetUserId(), model.OldPassword, model.NewPassword);
            if (!result.Succeeded)
            {
                return GetErrorResult(result);
            }

            return Ok();
        }
        
        [AllowAnonymous]
        [Route("register")]
        [HttpPost]
        public async Task<IHttpActionResult> Register(RegisterBindingModel model)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

			// only allow one user to be created in this manner; from that point on the only way to create an account is as an admin
			if (AppUserManager.Users.Any())
				throw new BetterHttpResponseException(Request.CreateErrorResponse(HttpStatusCode.MethodNotAllowed, "Only one user can be created via the registration action; all other users must be created by an admin"));

            // The email doubles as the user name, and both name fields start empty.
            var user = new ApplicationUser() { UserName = model.Email, FirstName = "", LastName = "", Email = model.Email };

            var result = await AppUserManager.CreateAsync(user, model.Password);

            if (!result.Succeeded)
                return GetErrorResult(result);

            // Runs only after CreateAsync has succeeded, because it needs the stored user's Id.
            result = await AppUserManager.AddToRoleAsync(user.Id, ADMIN_ROLE);

            return result.Succeeded ? Ok() : GetErrorResult(result);
        }

        [Route("")]
        [CustomAuthorize("GetUserInfo")]
        [HttpGet]
        public async Task<IHttpActionResult> GetUserInfo()
        {
            // The id comes from the cookie identity issued by Login.
            var user = await AppUserManager.FindByIdAsync(User.Identity.GetUserId());

            var model = new UserDetailsModel() { FirstName = user.FirstName, LastName = user.LastName, Email = user.Email, Username = user.UserName };

            return Ok(model);
        }

        [Route("")]
        [CustomAuthorize("UpdateUserInfo")]
        [HttpPut]
        public async Task<IHttpActionResult> UpdateUserInfo(UserDetailsModel model)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            var user = await AppUserManager.FindByIdAsync(User.Identity.GetUserId());

            if ((user.Email != null && user.Email.Equals(user.UserName) && user.Email != model.Email) ||
                (model.Username != null && !string.IsNullOrWhiteSpace(model.Username) && user.UserName != model.Username))
                return BadRequest("Cannot change username");

            user.FirstName = model.FirstName;
            user.LastName = model.LastName;
            // The user name is never written here; only the two names and the email change.
            user.Email = model.Email;

            var result = await AppUserManager.UpdateAsync(user);

            if (!result.Succeeded)
                return GetErrorResult(result);

            // Echoes the submitted model rather than re-reading the stored user.
            return Ok(model);
        }

        [Route("forgotPassword")]
        [AllowAnonymous]
        [HttpPost]
        public async Task<IHttpActionResult> ForgotPassword(ForgotPasswordBindingModel model)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            var user = await AppUserManager.FindByEmailAsync(model.Email);

            // An unknown address gets the same empty Ok as a known one, so the response does not
            // reveal whether the address is registered.
            if(user == null)
                return Ok();

            var code = await AppUserManager.GeneratePasswordResetTokenAsync(user.Id);

            // ParseQueryString on an empty string yields a writable collection whose ToString
            // URL-encodes each value, so characters such as + and / in the token survive in the
            // link.
            var query = HttpUtility.ParseQueryString(string.Empty);
            query["code"] = code;
            query["email"] = model.Email;
            // The link points at the configured address of the application, not at the host the request names.
            var callbackUrl = new Uri(new Uri(ConfigurationManager.AppSettings["AppUrl"]), "resetPassword?" + query.ToString());
            
            // The link is placed inside HTML markup in the message body.
            await AppUserManager.SendEmailAsync(user.Id, "Reset Password", "You recently asked to reset your password for your Javelin account.  <a href=\"" + callbackUrl + "\">Click to reset your password now</a>");

            return Ok();
        }

        [Route("resetPassword")]
        [AllowAnonymous]
        [HttpPost]
        public async Task<IHttpActionResult> ResetPassword(ResetPasswordBindingModel model)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            var user = await AppUserManager.FindByEmailAsync(model.Email);

            // As in ForgotPassword, an unknown address gets a plain Ok.
            if (user == null)
                return Ok();

            // The code must be a token produced by GeneratePasswordResetTokenAsync for this same
            // user. An invalid or stale token comes back as a failed result and is passed to
            // GetErrorResult.
            var result = await AppUserManager.ResetPasswordAsync(user.Id, model.Code, model.Password);

            if (!result.Succeeded)
                return GetErrorResult(result);

            return Ok();
        }
    }
}
