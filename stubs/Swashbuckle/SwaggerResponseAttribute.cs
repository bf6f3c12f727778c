// Stand-in for Swashbuckle.Core's SwaggerResponseAttribute (the package is not served here).
// It only carries the documented response; nothing here generates a Swagger document.
using System;
using System.Net;

namespace Swashbuckle.Swagger.Annotations
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
    public class SwaggerResponseAttribute : Attribute
    {
        public SwaggerResponseAttribute(HttpStatusCode statusCode, string description = null, Type type = null)
        {
            Description = description;
            Type = type;
        }

        public string Description { get; set; }

        public Type Type { get; set; }
    }
}
