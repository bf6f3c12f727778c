// Stand-in for ASP.NET Identity's IdentityMessage and IIdentityMessageService (Microsoft.AspNet.Identity.Core is
// not served here).
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    /// <summary>
    /// A message to a user (an e-mail): the address, subject and body.
    /// </summary>
    public class IdentityMessage
    {
        public virtual string Destination { get; set; }

        public virtual string Subject { get; set; }

        public virtual string Body { get; set; }
    }

    /// <summary>
    /// Sends <see cref="IdentityMessage"/>s; UserManager.EmailService is one.
    /// </summary>
    public interface IIdentityMessageService
    {
        Task SendAsync(IdentityMessage message);
    }
}
