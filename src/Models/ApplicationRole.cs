using System.Collections.Generic;
using Microsoft.AspNet.Identity.EntityFramework;

namespace obviLor.Models
{
    /// <summary>
    /// A role (a row of AspNetRoles) and the capabilities it grants (RoleCapabilities), which CustomAuthorize
    /// and BaseApiController check.
    /// </summary>
    public class ApplicationRole : IdentityRole
    {
        public virtual ICollection<RoleCapability> Capabilities { get; set; } = new List<RoleCapability>();
    }
}
