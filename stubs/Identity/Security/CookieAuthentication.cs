// Stand-in for Katana's cookie authentication (Microsoft.Owin.Security.Cookies: CookieAuthenticationOptions, its
// middleware and UseCookieAuthentication; the package is not served here).
using System;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.DataProtection;
using Owin;

namespace Microsoft.Owin.Security.Cookies
{
    public class CookieAuthenticationOptions
    {
        public CookieAuthenticationOptions()
        {
            AuthenticationType = "Cookies";
        }

        /// <summary>
        /// Only the authentication type can be set in this stub, while Katana's options also carry
        /// a login path, cookie name, expiry span, sliding expiration and more.
        /// </summary>
        public string AuthenticationType { get; set; }
    }

    /// <summary>
    /// Reads the sign-in cookie of each request into HttpContext.User (an identity of the options'
    /// authentication type with the signed-in claims), and writes or clears that cookie on sign-in and
    /// sign-out. The cookie holds the claims, the expiry time and an HMAC over them (HttpOnly; Secure on
    /// HTTPS requests). The cookie is named ".AspNet." and the authentication type, and a sign-in stays valid
    /// for 14 days.
    /// </summary>
    internal class CookieAuthenticationMiddleware : OwinMiddleware, IAuthenticationHandler
    {
        private readonly CookieAuthenticationOptions options;
        private readonly IDataProtector protector;
        private readonly string cookieName;

        public CookieAuthenticationMiddleware(OwinMiddleware next, IAppBuilder app, CookieAuthenticationOptions options) : base(next)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            cookieName = ".AspNet." + options.AuthenticationType;
            var provider = app.GetDataProtectionProvider()
                ?? throw new InvalidOperationException("The host provides no data protection for the authentication cookie.");
            protector = provider.Create(typeof(CookieAuthenticationMiddleware).FullName, options.AuthenticationType);
        }

        public override Task Invoke(IOwinContext context)
        {
            new AuthenticationManager(context).Handlers[options.AuthenticationType] = this;
            var cookie = context.GetHttpContext().Request.Cookies[cookieName];
            var identity = cookie == null ? null : ReadTicket(cookie.Value);
            if (identity != null)
                context.Authentication.User = new ClaimsPrincipal(identity);
            return Next.Invoke(context);
        }

        public void SignIn(IOwinContext context, ClaimsIdentity identity)
        {
            SetCookie(context.GetHttpContext(), WriteTicket(identity), null);
        }

        public void SignOut(IOwinContext context)
        {
            SetCookie(context.GetHttpContext(), "", new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        }

        private void SetCookie(HttpContextBase http, string value, DateTime? expires)
        {
            var cookie = new HttpCookie(cookieName, value)
            {
                HttpOnly = true,
                Secure = http.Request.IsSecureConnection,
                Path = http.Request.ApplicationPath ?? "/"
            };
            if (expires.HasValue)
                cookie.Expires = expires.Value;
            http.Response.Cookies.Set(cookie);
        }

        private string WriteTicket(ClaimsIdentity identity)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
                {
                    // The ticket always expires 14 days after sign-in and is never renewed, unlike
                    // Katana, whose sliding expiration (on by default) reissues the cookie as
                    // requests come in.
                    writer.Write(DateTime.UtcNow.AddDays(14).Ticks);
                    writer.Write(identity.AuthenticationType);
                    writer.Write(identity.NameClaimType);
                    writer.Write(identity.RoleClaimType);
                    var claims = identity.Claims.ToList();
                    writer.Write(claims.Count);
                    foreach (var claim in claims)
                    {
                        writer.Write(claim.Type);
                        // Only each claim's type and value are kept, so claims read back get the
                        // default issuer and value type, unlike Katana's ticket format, which
                        // stores these too.
                        writer.Write(claim.Value);
                    }
                }
                return Convert.ToBase64String(protector.Protect(stream.ToArray())).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }

        /// <summary>
        /// The identity in a cookie value, or null if the value was not made here, was altered or has expired.
        /// </summary>
        private ClaimsIdentity ReadTicket(string value)
        {
            try
            {
                var base64 = value.Replace('-', '+').Replace('_', '/');
                var data = protector.Unprotect(Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=')));
                using (var reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
                {
                    if (new DateTime(reader.ReadInt64(), DateTimeKind.Utc) < DateTime.UtcNow)
                        return null;
                    var identity = new ClaimsIdentity(reader.ReadString(), reader.ReadString(), reader.ReadString());
                    for (int count = reader.ReadInt32(); count > 0; count--)
                        identity.AddClaim(new Claim(reader.ReadString(), reader.ReadString()));
                    return identity;
                }
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException || e is IOException || e is ArgumentException)
            {
                return null;
            }
        }
    }
}

namespace Owin
{
    public static class CookieAuthenticationExtensions
    {
        public static IAppBuilder UseCookieAuthentication(this IAppBuilder app, CookieAuthenticationOptions options)
        {
            return app.Use(typeof(CookieAuthenticationMiddleware), app, options);
        }
    }
}
