// Stand-in for Katana's Microsoft.Owin: IOwinContext, OwinContext, OwinMiddleware and OwinStartupAttribute (the
// Microsoft.Owin package is not served here).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Owin.Security;

namespace Microsoft.Owin
{
    /// <summary>
    /// One request's OWIN environment: the per-request objects and the authentication manager.
    /// </summary>
    public interface IOwinContext
    {
        IAuthenticationManager Authentication { get; }

        T Get<T>(string key);

        IOwinContext Set<T>(string key, T value);
    }

    /// <summary>
    /// A view over an environment dictionary; any number of them may wrap the same request's environment.
    /// </summary>
    internal class OwinContext : IOwinContext
    {
        public OwinContext(IDictionary<string, object> environment)
        {
            Environment = environment ?? throw new ArgumentNullException(nameof(environment));
            Authentication = new AuthenticationManager(this);
        }

        private IDictionary<string, object> Environment { get; set; }

        public IAuthenticationManager Authentication { get; private set; }

        public T Get<T>(string key)
        {
            return Environment.TryGetValue(key, out var value) ? (T)value : default(T);
        }

        public IOwinContext Set<T>(string key, T value)
        {
            Environment[key] = value;
            return this;
        }
    }

    /// <summary>
    /// A link of the request pipeline that the startup builds with IAppBuilder.Use.
    /// </summary>
    internal abstract class OwinMiddleware
    {
        protected OwinMiddleware(OwinMiddleware next)
        {
            Next = next;
        }

        protected OwinMiddleware Next { get; set; }

        public abstract Task Invoke(IOwinContext context);
    }

    /// <summary>
    /// Names the class whose Configuration(IAppBuilder) sets up the app's OWIN pipeline.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class OwinStartupAttribute : Attribute
    {
        public OwinStartupAttribute(Type startupType)
        {
            StartupType = startupType;
        }

        public Type StartupType { get; private set; }
    }

    /// <summary>
    /// Keys shared by the stand-in's host, pipeline and Web API bridge.
    /// </summary>
    internal static class OwinKeys
    {
        public const string HttpContextItem = "owin.Environment";
        public const string HttpContextBase = "System.Web.HttpContextBase";
        public const string DataProtectionProvider = "security.DataProtectionProvider";
        public const string AuthenticationHandlers = "stubs.AuthenticationHandlers";

        public static HttpContextBase GetHttpContext(this IOwinContext context)
        {
            return context.Get<HttpContextBase>(HttpContextBase)
                ?? throw new InvalidOperationException("The OWIN environment has no System.Web context.");
        }
    }
}
