/*
 * Sandbox endpoints, hidden from the API explorer, each throw the same static nested exception in
 * a different way so the resulting error responses can be compared. The cases are a bare throw, an
 * HttpResponseException built with CreateErrorResponse, a BetterHttpResponseException, and throws
 * handled by the CreateErrorResponse or UnhandledExceptionFilter attributes.
 * CreateErrorResponseAttribute, defined below, turns an action's exception into a 500 error
 * response.
 */
using obviLor.Exceptions;
using obviLor.Filters;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;

namespace obviLor.Controllers
{
    [RoutePrefix("api/sandbox"), ApiExplorerSettings(IgnoreApi = true)]
    public class SandboxController : ApiController
    {
        /// <summary>
        /// Built once and shared by every action, so each request throws the same instance with a
        /// three-level chain: FileNotFoundException wrapping NotImplementedException wrapping
        /// Exception.
        /// </summary>
        private static readonly Exception Exception = new FileNotFoundException(
            "Blargh message!",
            new NotImplementedException(
                "Inner message number 2",
                new System.Exception("Wtf is this?")));

        [Route("ThrowException"), HttpGet]
        public void ThrowException()
        {
            throw Exception;
        }

        [Route("HttpResponseException"), HttpGet]
        public void HttpResponseException()
        {
            // The exception goes into the error response as its content, and the thrown
            // HttpResponseException makes Web API send that prebuilt 500 response.
            throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, Exception));
        }

        [Route("TryCatchThrowHttpResponseException"), HttpGet]
        public void TryCatchThrowHttpResponseException()
        {
            try
            {
                throw Exception;
            }
            catch (Exception ex)
            {
                // The error is built from the caught exception, which here is the same static
                // object as the previous route.
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, ex));
            }

        }

        [Route("BetterHttpResponseException"), HttpGet]
        public void BetterHttpResponseException()
        {
            try
            {
                throw Exception;
            }
            catch (Exception ex)
            {
                // The caught exception and a 500 status go into BetterHttpResponseException
                // instead of a prebuilt response.
                throw new BetterHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }

        }

        /// <summary>
        /// The bare throw reaches the CreateErrorResponse filter, which replaces the response with
        /// a 500 built from the exception.
        /// </summary>
        [Route("CreateErrorResponse"), HttpGet, CreateErrorResponse]
        public void ExceptionFilter()
        {
            throw Exception;
        }

        /// <summary>
        /// Because HttpResponseException is not passed to exception filters, its own prebuilt
        /// response is returned and the CreateErrorResponse filter does not run.
        /// </summary>
        [Route("CreateErrorResponseWithHttpResponseException"), HttpGet, CreateErrorResponse]
        public void ExceptionFilterWithHttpResponseException()
        {
            try
            {
                throw Exception;
            }
            catch (Exception ex)
            {
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, ex));
            }
        }

        /// <summary>
        /// Same bare throw as above, but handled by the UnhandledExceptionFilter attribute.
        /// </summary>
        [Route("UnhandledExceptionFilter"), HttpGet, UnhandledExceptionFilter]
        public void UnhandledExceptionFilter()
        {
            throw Exception;
        }

        [Route("UnhandledExceptionFilterWithHttpResponseException"), HttpGet, UnhandledExceptionFilter]
        public void UnhandledExceptionFilterWithHttpResponseException()
        {
            try
            {
                throw Exception;
            }
            catch (Exception ex)
            {
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, ex));
            }
        }
    }

    public class CreateErrorResponseAttribute : System.Web.Http.Filters.ExceptionFilterAttribute
    {
        public override void OnException(System.Web.Http.Filters.HttpActionExecutedContext actionExecutedContext)
        {
            var ex = actionExecutedContext.Exception;
            // Assigning Response makes Web API send this 500 with the exception as error content
            // instead of its default handling.
            actionExecutedContext.Response = actionExecutedContext.Request.CreateErrorResponse(HttpStatusCode.InternalServerError, ex);
        }
    }
}
