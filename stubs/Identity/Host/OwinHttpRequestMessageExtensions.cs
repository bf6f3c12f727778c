// Stand-in for Microsoft.AspNet.WebApi.Owin's OwinHttpRequestMessageExtensions.GetOwinContext (the package is not
// served here), for Web API hosted on System.Web with the stand-in's OwinHttpModule.
using System.Collections.Generic;
using System.Web;
using Microsoft.Owin;

namespace System.Net.Http
{
    public static class OwinHttpRequestMessageExtensions
    {
        /// <summary>
        /// The OWIN context of the System.Web request that carries this message.
        /// </summary>
        public static IOwinContext GetOwinContext(this HttpRequestMessage request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));
            request.Properties.TryGetValue("MS_HttpContext", out var value);
            var http = value as HttpContextBase ?? (HttpContext.Current != null ? new HttpContextWrapper(HttpContext.Current) : null);
            var environment = http?.Items[OwinKeys.HttpContextItem] as IDictionary<string, object>;
            if (environment == null)
                throw new InvalidOperationException("No OWIN environment for this request: is OwinHttpModule registered?");
            return new OwinContext(environment);
        }
    }
}
