// Stand-in for Katana's System.Web host (Microsoft.Owin.Host.SystemWeb's OwinHttpModule; the package is not
// served here).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Compilation;
using System.Web.Hosting;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security.DataProtection;
using Owin;

namespace Microsoft.Owin.Host.SystemWeb
{
    /// <summary>
    /// Runs the app's OWIN startup (named by [assembly: OwinStartup]) once, then for each request creates the
    /// OWIN environment (kept in HttpContext.Items["owin.Environment"]) and runs the pipeline on
    /// AuthenticateRequest; at the end of the request it disposes the per-request objects. Data protection
    /// uses a key kept in App_Data/DataProtection.key.
    /// </summary>
    public sealed class OwinHttpModule : IHttpModule
    {
        private static readonly object gate = new object();
        private static OwinMiddleware pipeline;

        public void Init(HttpApplication application)
        {
            lock (gate)
            {
                if (pipeline == null)
                    pipeline = BuildPipeline();
            }
            application.AuthenticateRequest += (sender, e) => Authenticate(((HttpApplication)sender).Context);
            application.EndRequest += (sender, e) => EndRequest(((HttpApplication)sender).Context);
            application.PreRequestHandlerExecute += (sender, e) => RequestSynchronizationContext.Install(((HttpApplication)sender).Context);
        }

        /// <summary>
        /// The pipeline is shared by every HttpApplication instance and lives as long as the application, so
        /// one instance going away releases nothing.
        /// </summary>
        public void Dispose()
        {
        }

        private static void Authenticate(HttpContext http)
        {
            var environment = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                [OwinKeys.HttpContextBase] = new HttpContextWrapper(http)
            };
            http.Items[OwinKeys.HttpContextItem] = environment;
            pipeline.Invoke(new OwinContext(environment)).GetAwaiter().GetResult();
            // As ASP.NET's default authentication does: an anonymous request still has a (not authenticated) user.
            if (http.User == null)
                http.User = new GenericPrincipal(new GenericIdentity(""), new string[0]);
        }

        private static void EndRequest(HttpContext http)
        {
            if (!(http.Items[OwinKeys.HttpContextItem] is IDictionary<string, object> environment))
                return;
            http.Items.Remove(OwinKeys.HttpContextItem);
            foreach (var value in environment.Values.OfType<PerRequestValue>().ToList())
                value.Dispose();
        }

        private static OwinMiddleware BuildPipeline()
        {
            var startupType = FindStartupType();
            var keyFile = HostingEnvironment.MapPath("~/App_Data/DataProtection.key");
            var builder = new AppBuilder();
            builder.Properties[OwinKeys.DataProtectionProvider] = new HmacDataProtectionProvider(keyFile);
            var configure = startupType.GetMethod("Configuration", new[] { typeof(IAppBuilder) })
                ?? throw new EntryPointNotFoundException(startupType.FullName + " has no Configuration(IAppBuilder) method.");
            try
            {
                configure.Invoke(configure.IsStatic ? null : Activator.CreateInstance(startupType), new object[] { builder });
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
            return builder.Build();
        }

        private static Type FindStartupType()
        {
            IEnumerable<Assembly> assemblies = AppDomain.CurrentDomain.GetAssemblies();
            if (HostingEnvironment.IsHosted)
                assemblies = BuildManager.GetReferencedAssemblies().Cast<Assembly>().Concat(assemblies);
            foreach (var assembly in assemblies.Distinct())
            {
                var attribute = (OwinStartupAttribute)assembly.GetCustomAttributes(typeof(OwinStartupAttribute), false).FirstOrDefault();
                if (attribute != null)
                    return attribute.StartupType;
            }
            throw new EntryPointNotFoundException("No assembly found containing an OwinStartupAttribute.");
        }

        /// <summary>
        /// Mono's System.Web keeps HttpContext.Current in the thread's own (not flowing) call context and has no
        /// synchronization context of its own, so after an await the request's code would run without it. As
        /// ASP.NET's synchronization context does under IIS, this one runs each continuation of the request with
        /// its HttpContext.Current. The execution context does not flow meanwhile: restoring a captured one would
        /// clear HttpContext.Current again.
        /// </summary>
        private sealed class RequestSynchronizationContext : SynchronizationContext
        {
            private readonly HttpContext http;

            private RequestSynchronizationContext(HttpContext http)
            {
                this.http = http;
            }

            public static void Install(HttpContext http)
            {
                SetSynchronizationContext(new RequestSynchronizationContext(http));
                if (!ExecutionContext.IsFlowSuppressed())
                    ExecutionContext.SuppressFlow();
            }

            public override SynchronizationContext CreateCopy() => new RequestSynchronizationContext(http);

            public override void Post(SendOrPostCallback d, object state) => ThreadPool.QueueUserWorkItem(_ => Send(d, state));

            public override void Send(SendOrPostCallback d, object state)
            {
                var previous = Current;
                SetSynchronizationContext(this);
                HttpContext.Current = http;
                var flow = ExecutionContext.IsFlowSuppressed() ? (AsyncFlowControl?)null : ExecutionContext.SuppressFlow();
                try
                {
                    d(state);
                }
                finally
                {
                    flow?.Undo();
                    HttpContext.Current = null;
                    SetSynchronizationContext(previous);
                }
            }
        }

        /// <summary>
        /// Collects the startup's middleware and chains them, the first added running first.
        /// </summary>
        private class AppBuilder : IAppBuilder
        {
            private readonly List<Tuple<Type, object[]>> middleware = new List<Tuple<Type, object[]>>();

            public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>(StringComparer.Ordinal);

            public IAppBuilder Use(object middleware, params object[] args)
            {
                var type = middleware as Type;
                if (type == null || !typeof(OwinMiddleware).IsAssignableFrom(type))
                    throw new NotSupportedException("This host takes OwinMiddleware types only.");
                this.middleware.Add(Tuple.Create(type, args ?? new object[0]));
                return this;
            }

            public OwinMiddleware Build()
            {
                OwinMiddleware next = new EndOfPipeline();
                for (int i = middleware.Count - 1; i >= 0; i--)
                {
                    var args = new object[] { next }.Concat(middleware[i].Item2).ToArray();
                    next = (OwinMiddleware)Activator.CreateInstance(middleware[i].Item1,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);
                }
                return next;
            }
        }

        /// <summary>
        /// After the OWIN middleware the request goes on through ASP.NET's own pipeline.
        /// </summary>
        private class EndOfPipeline : OwinMiddleware
        {
            public EndOfPipeline() : base(null)
            {
            }

            public override Task Invoke(IOwinContext context)
            {
                return Task.FromResult(0);
            }
        }
    }
}
