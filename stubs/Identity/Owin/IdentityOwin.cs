// Stand-in for Microsoft.AspNet.Identity.Owin (IdentityFactoryOptions, OwinContextExtensions.Get<T>(),
// DataProtectorTokenProvider and the per-request factory middleware; the package is not served here).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.Owin;
using Microsoft.Owin.Security.DataProtection;

namespace Microsoft.AspNet.Identity.Owin
{
    /// <summary>
    /// What a per-request factory gets besides the request: the host's data protection.
    /// </summary>
    public class IdentityFactoryOptions<T> where T : class, IDisposable
    {
        public IDataProtectionProvider DataProtectionProvider { get; set; }
    }

    public static class OwinContextExtensions
    {
        /// <summary>
        /// The request's <typeparamref name="T"/> registered with CreatePerOwinContext (created now if not yet).
        /// </summary>
        public static T Get<T>(this IOwinContext context)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            var value = context.Get<object>(KeyFor(typeof(T)));
            return value is PerRequestValue perRequest ? (T)perRequest.Value : (T)value;
        }

        internal static string KeyFor(Type type)
        {
            return "AspNet.Identity.Owin:" + type.AssemblyQualifiedName;
        }
    }

    /// <summary>
    /// Password-reset codes: the time made, user id, purpose and security stamp, protected by the data
    /// protector. A code is valid for <see cref="TokenLifespan"/> and only while the user's security stamp is
    /// unchanged (a password change renews it).
    /// </summary>
    public class DataProtectorTokenProvider<TUser> : IUserTokenProvider<TUser> where TUser : IdentityUser
    {
        public DataProtectorTokenProvider(IDataProtector protector)
        {
            Protector = protector ?? throw new ArgumentNullException(nameof(protector));
            TokenLifespan = TimeSpan.FromDays(1);
        }

        private IDataProtector Protector { get; set; }

        public TimeSpan TokenLifespan { get; set; }

        public Task<string> GenerateAsync(string purpose, UserManager<TUser> manager, TUser user)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
                {
                    writer.Write(DateTime.UtcNow.Ticks);
                    writer.Write(user.Id);
                    writer.Write(purpose ?? "");
                    writer.Write(user.SecurityStamp ?? "");
                }
                return Task.FromResult(Convert.ToBase64String(Protector.Protect(stream.ToArray())));
            }
        }

        public Task<bool> ValidateAsync(string purpose, string token, UserManager<TUser> manager, TUser user)
        {
            if (string.IsNullOrEmpty(token))
                return Task.FromResult(false);
            try
            {
                var data = Protector.Unprotect(Convert.FromBase64String(token));
                using (var reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
                {
                    var created = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
                    bool valid = created.Add(TokenLifespan) >= DateTime.UtcNow
                        && reader.ReadString() == user.Id
                        && reader.ReadString() == (purpose ?? "")
                        && reader.ReadString() == (user.SecurityStamp ?? "");
                    return Task.FromResult(valid);
                }
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException || e is IOException || e is ArgumentException)
            {
                return Task.FromResult(false);
            }
        }
    }

    /// <summary>
    /// Puts a lazily created <typeparamref name="T"/> into each request's environment.
    /// </summary>
    internal class IdentityFactoryMiddleware<T> : OwinMiddleware where T : class, IDisposable
    {
        private readonly IdentityFactoryOptions<T> options;
        private readonly Func<IdentityFactoryOptions<T>, IOwinContext, T> create;

        public IdentityFactoryMiddleware(OwinMiddleware next, IdentityFactoryOptions<T> options, Func<IdentityFactoryOptions<T>, IOwinContext, T> create) : base(next)
        {
            this.options = options;
            this.create = create;
        }

        public override Task Invoke(IOwinContext context)
        {
            context.Set<object>(OwinContextExtensions.KeyFor(typeof(T)), new PerRequestValue(() => create(options, context)));
            return Next.Invoke(context);
        }
    }

    /// <summary>
    /// A per-request object made on first use; the host disposes it at the end of the request.
    /// </summary>
    internal sealed class PerRequestValue : IDisposable
    {
        private readonly Func<object> factory;
        private object value;
        private bool created;

        public PerRequestValue(Func<object> factory)
        {
            this.factory = factory;
        }

        public object Value
        {
            get
            {
                if (!created)
                {
                    value = factory();
                    created = true;
                }
                return value;
            }
        }

        public void Dispose()
        {
            if (created)
                (value as IDisposable)?.Dispose();
            created = false;
            value = null;
        }
    }
}
