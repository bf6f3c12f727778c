/*
 * Exception that carries an HTTP response for a caller to send back. It holds either a ready-made
 * response message or a status code plus an inner exception. Response turns the latter into an
 * error response for the given request.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace obviLor.Exceptions
{
    public class BetterHttpResponseException : Exception
    {
        private HttpStatusCode _statusCode;
        private Exception _exception;
        private HttpResponseMessage _response;

        /// <summary>
        /// The stored message wins if there is one. Otherwise the response is built from the status
        /// code and an HttpError that includes the exception's detail, as the true flag asks.
        /// </summary>
        public HttpResponseMessage Response(HttpRequestMessage request) => _response ?? request.CreateResponse(_statusCode, new HttpError(_exception, true));

        public BetterHttpResponseException(HttpStatusCode statusCode)
            :this(new HttpResponseMessage(statusCode))
        {
        }

        public BetterHttpResponseException(HttpResponseMessage response)
        {
            if (response == null) throw new ArgumentNullException("response");
            _response = response;
        }

        public BetterHttpResponseException(HttpStatusCode statusCode, Exception exception)
        {
            _statusCode = statusCode;
            _exception = exception;
        }
    }
}
