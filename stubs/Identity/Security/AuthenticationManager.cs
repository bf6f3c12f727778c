// Stand-in for Katana's Microsoft.Owin.Security.IAuthenticationManager and its implementation (the Microsoft.Owin
// package is not served here).
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;

namespace Microsoft.Owin.Security
{
    /// <summary>
    /// The request's signed-in user, and sign-in and sign-out through the authentication middleware.
    /// </summary>
    public interface IAuthenticationManager
    {
        ClaimsPrincipal User { get; set; }

        void SignIn(params ClaimsIdentity[] identities);

        void SignOut(params string[] authenticationTypes);
    }

    /// <summary>
    /// What an authentication middleware (cookies) does for sign-in and sign-out of its authentication type.
    /// </summary>
    internal interface IAuthenticationHandler
    {
        void SignIn(IOwinContext context, ClaimsIdentity identity);

        void SignOut(IOwinContext context);
    }

    internal class AuthenticationManager : IAuthenticationManager
    {
        private readonly IOwinContext context;

        public AuthenticationManager(IOwinContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// The handlers that this request's middleware registered, by authentication type.
        /// </summary>
        internal IDictionary<string, IAuthenticationHandler> Handlers
        {
            get
            {
                var handlers = context.Get<IDictionary<string, IAuthenticationHandler>>(OwinKeys.AuthenticationHandlers);
                if (handlers == null)
                    context.Set(OwinKeys.AuthenticationHandlers, handlers = new Dictionary<string, IAuthenticationHandler>());
                return handlers;
            }
        }

        public ClaimsPrincipal User
        {
            get { return context.GetHttpContext().User as ClaimsPrincipal; }
            set
            {
                context.GetHttpContext().User = value;
                Thread.CurrentPrincipal = value;
            }
        }

        /// <summary>
        /// Hands each identity to the middleware of its authentication type; one with no such middleware is
        /// ignored.
        /// </summary>
        public void SignIn(params ClaimsIdentity[] identities)
        {
            foreach (var identity in identities)
            {
                if (identity.AuthenticationType != null && Handlers.TryGetValue(identity.AuthenticationType, out var handler))
                    handler.SignIn(context, identity);
            }
        }

        /// <summary>
        /// Signs out of the given authentication types, or of all of them when none is given.
        /// </summary>
        public void SignOut(params string[] authenticationTypes)
        {
            var types = authenticationTypes == null || authenticationTypes.Length == 0 ? Handlers.Keys.ToArray() : authenticationTypes;
            foreach (var type in types)
            {
                if (Handlers.TryGetValue(type, out var handler))
                    handler.SignOut(context);
            }
        }
    }
}
