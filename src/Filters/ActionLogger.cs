/*
 * Action filter that writes one info-level log entry before each action runs.
 */
using System;
using System.Net.Http;
using System.Web;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using log4net;

namespace obviLor.Filters
{
    public class ActionLogger : ActionFilterAttribute
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ActionLogger));

        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            // Method plus path and query string, e.g. a GET to /api/items?id=3 logs "GET
            // /api/items?id=3".
            var operation = String.Format("{0} {1}", actionContext.Request.Method.Method, actionContext.Request.RequestUri.PathAndQuery);

            Log.Info(operation);
        }
    }
}
