using Microsoft.AspNet.Identity.EntityFramework;

namespace obviLor.Models
{
    /// <summary>
    /// An account (a row of AspNetUsers). New accounts are active until deactivated.
    /// </summary>
    public class ApplicationUser : IdentityUser
    {
        public string FirstName { get; set; }

        public string LastName { get; set; }

        public bool Activated { get; set; } = true;
    }
}
