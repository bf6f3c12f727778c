/*
 * Sets up Web API when the application starts: routes come from controller attributes, every
 * action passes through a logging filter and an exception filter, and JSON is the only formatter.
 */
using System.Net.Http.Formatting;
using System.Web.Http;
using obviLor.Exceptions;
using obviLor.Filters;

namespace obviLor
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // Every controller declares its routes with attributes.
            config.MapHttpAttributeRoutes();

            config.Filters.Add(new ActionLogger());
            // A thrown BetterHttpResponseException becomes the response it builds for the failing
            // request.
            config.Filters.Add(new UnhandledExceptionFilter()
                .Register<BetterHttpResponseException>((exception, request) => ((BetterHttpResponseException)exception).Response(request)));

            // JSON only.
            config.Formatters.Clear();
            config.Formatters.Add(new JsonMediaTypeFormatter());
        }
    }
}
