using Microsoft.Owin;
using Microsoft.Owin.Security.Cookies;
using obviLor.Controllers.Managers;
using obviLor.Models;
using Owin;

[assembly: OwinStartup(typeof(obviLor.Startup))]

namespace obviLor
{
    /// <summary>
    /// OWIN start-up, run once by the OWIN host module: one database context and one user and role manager per
    /// request, and sign-in by cookie ("Cookies", the type AccountController signs out of).
    /// </summary>
    public class Startup
    {
        public const string AuthenticationType = "Cookies";

        public void Configuration(IAppBuilder app)
        {
            app.CreatePerOwinContext(ApplicationDbContext.Create);
            app.CreatePerOwinContext<ApplicationUserManager>(ApplicationUserManager.Create);
            app.CreatePerOwinContext<ApplicationRoleManager>(ApplicationRoleManager.Create);

            app.UseCookieAuthentication(new CookieAuthenticationOptions
            {
                AuthenticationType = AuthenticationType
            });
        }
    }
}
