// Stand-in for OWIN's IAppBuilder (the Owin package is not served here) and for the app-builder extensions of
// Microsoft.Owin.Security (GetDataProtectionProvider) and Microsoft.AspNet.Identity.Owin (CreatePerOwinContext).
using System;
using System.Collections.Generic;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using Microsoft.Owin.Security.DataProtection;

namespace Owin
{
    /// <summary>
    /// What a startup's Configuration gets: the host's properties and the pipeline it adds middleware to.
    /// </summary>
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }

        /// <summary>
        /// Adds a middleware: an <see cref="OwinMiddleware"/> type, made with the next middleware followed by
        /// <paramref name="args"/>.
        /// </summary>
        IAppBuilder Use(object middleware, params object[] args);
    }

    public static class AppBuilderExtensions
    {
        internal static IDataProtectionProvider GetDataProtectionProvider(this IAppBuilder app)
        {
            return app.Properties.TryGetValue(OwinKeys.DataProtectionProvider, out var provider) ? provider as IDataProtectionProvider : null;
        }

        /// <summary>
        /// Makes one <typeparamref name="T"/> per request available through IOwinContext.Get&lt;T&gt;(), created
        /// on first use and disposed at the end of the request.
        /// </summary>
        public static IAppBuilder CreatePerOwinContext<T>(this IAppBuilder app, Func<T> createCallback) where T : class, IDisposable
        {
            if (createCallback == null)
                throw new ArgumentNullException(nameof(createCallback));
            return app.CreatePerOwinContext<T>((options, context) => createCallback());
        }

        public static IAppBuilder CreatePerOwinContext<T>(this IAppBuilder app, Func<IdentityFactoryOptions<T>, IOwinContext, T> createCallback) where T : class, IDisposable
        {
            if (createCallback == null)
                throw new ArgumentNullException(nameof(createCallback));
            var options = new IdentityFactoryOptions<T> { DataProtectionProvider = app.GetDataProtectionProvider() };
            return app.Use(typeof(IdentityFactoryMiddleware<T>), options, createCallback);
        }
    }
}
