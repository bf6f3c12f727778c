using System;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using obviLor.BusinessLogic;
using obviLor.Models;

namespace obviLor.Controllers.Managers
{
    /// <summary>
    /// The app's accounts, one manager per request (see Startup). Mails go out through EmailService.
    /// </summary>
    public class ApplicationUserManager : UserManager<ApplicationUser>
    {
        public ApplicationUserManager(IUserStore<ApplicationUser> store) : base(store)
        {
        }

        public static ApplicationUserManager Create(IdentityFactoryOptions<ApplicationUserManager> options, IOwinContext context)
        {
            var manager = new ApplicationUserManager(new UserStore<ApplicationUser>(context.Get<ApplicationDbContext>()));
            manager.EmailService = new EmailService();
            if (options.DataProtectionProvider != null)
            {
                // Password-reset codes are good for a day.
                manager.UserTokenProvider = new DataProtectorTokenProvider<ApplicationUser>(options.DataProtectionProvider.Create("ASP.NET Identity"))
                {
                    TokenLifespan = TimeSpan.FromDays(1)
                };
            }
            return manager;
        }

        /// <summary>
        /// An administrator's reset of another user's password, without the current one: a reset code is made
        /// and used at once.
        /// </summary>
        public async Task<IdentityResult> ChangePasswordAsync(string userId, string newPassword)
        {
            var code = await GeneratePasswordResetTokenAsync(userId);
            return await ResetPasswordAsync(userId, code, newPassword);
        }
    }
}
