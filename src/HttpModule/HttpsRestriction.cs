/*
 * HTTP module that hooks every request's BeginRequest event. Any request not on a secure
 * connection gets status 403, and the request is completed at once, skipping the rest of the
 * pipeline.
 */
using System;
using System.Net;
using System.Web;

namespace obviLor.HttpModule
{
    public class HttpsRestriction : IHttpModule
    {
        public void Init(HttpApplication context)
        {
            context.BeginRequest += new EventHandler(Ensure_HTTPS);
        }

        private void Ensure_HTTPS(Object source, EventArgs e)
        {
            HttpApplication application = (HttpApplication)source;
            HttpContext context = application.Context;

            // Do a check for HTTPS. Return a 403 for insecure communication.
            if (!context.Request.IsSecureConnection)
            {
                context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                application.CompleteRequest();
            }
        }

        /// <summary>
        /// The module holds nothing that needs releasing.
        /// </summary>
        public void Dispose()
        {

        }
    }
}
