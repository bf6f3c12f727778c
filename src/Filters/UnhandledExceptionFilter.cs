using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Filters;

namespace obviLor.Filters
{
    /// <summary>
    /// Filter enabling simplified handling of exceptions thrown within actions.
    /// </summary>
    public class UnhandledExceptionFilter : ExceptionFilterAttribute
    {
        /// <summary>
        /// Keys are exact exception types. Item1, when set, overrides the status of the response
        /// Item2 builds.
        /// </summary>
        private readonly ConcurrentDictionary<Type, Tuple<HttpStatusCode?, Func<Exception, HttpRequestMessage, HttpResponseMessage>>> _filterHandlers = new ConcurrentDictionary<Type, Tuple<HttpStatusCode?, Func<Exception, HttpRequestMessage, HttpResponseMessage>>>();
        // The client gets the exception's message, not its type or stack trace.
        private static readonly Func<Exception, HttpRequestMessage, HttpResponseMessage> DefaultHandler = (exception, request) => exception != null
            ? request.CreateResponse(HttpStatusCode.InternalServerError, new HttpError(exception.Message))
            : null;

        protected ConcurrentDictionary<Type, Tuple<HttpStatusCode?, Func<Exception, HttpRequestMessage, HttpResponseMessage>>> Handlers => _filterHandlers;

        /// <summary>
        /// Override of the <see cref="ExceptionFilterAttribute"/>'s OnException method.
        /// Looks up a handler registered for the exception's type. Uses status code,
        /// response handler, or response to assign response and/or status code to HttpActionExecutedContext
        /// instance.
        /// </summary>
        /// <param name="actionExecutedContext">Action execution contexted being filtered.</param>
        public override void OnException(HttpActionExecutedContext actionExecutedContext)
        {
            // With no context or no exception, the response is left as it is.
            if (actionExecutedContext?.Exception == null)
                return;

            // Matching uses the runtime type only, so a subclass of a registered exception gets
            // the default 500 response.
            var exceptionType = actionExecutedContext.Exception.GetType();
            if (Handlers.TryGetValue(exceptionType, out var handler))
            {
                var statusCode = handler.Item1;
                var handlerFunc = handler.Item2;

                var handlerResponse = handlerFunc(actionExecutedContext.Exception, actionExecutedContext.Request);
                // Registrations made with a status code force it here. Handler-only registrations
                // keep the handler's own status.
                if (statusCode.HasValue)
                    handlerResponse.StatusCode = statusCode.Value;

                actionExecutedContext.Response = handlerResponse;
            }
            else
            {
                // Unregistered types get 500 with the exception's message as the body.
                actionExecutedContext.Response = DefaultHandler(actionExecutedContext.Exception, actionExecutedContext.Request);
            }
        }

        /// <summary>
        /// Registers a status code to be used for any exceptions of the specified type.
        /// </summary>
        /// <typeparam name="TException">Type of exception for which the supplied status code will be returned.</typeparam>
        /// <param name="statusCode">Status code to be returned as the HttpResponseMessage StatusCode.</param>
        /// <returns>The UnhandledExceptionFilter instance for fluent purposes.</returns>
        public UnhandledExceptionFilter Register<TException>(HttpStatusCode statusCode) where TException : Exception
        {
            var exceptionType = typeof(TException);
            // Reuses DefaultHandler, so the body is still the exception's message and only the
            // status changes.
            var handlerTuple = new Tuple<HttpStatusCode?, Func<Exception, HttpRequestMessage, HttpResponseMessage>>(statusCode, DefaultHandler);
            // A later registration for the same type replaces the earlier one.
            if (!Handlers.TryAdd(exceptionType, handlerTuple))
            {
                // If we cannot add, the key already exists so force an update instead
                if (Handlers.TryRemove(exceptionType, out var _))
                {
                    Handlers.TryAdd(exceptionType, handlerTuple);
                }
            }

            return this;
        }

        /// <summary>
        /// Registers a message and an optional StatusCode to be used for any exceptions of the specified type.
        /// </summary>
        /// <typeparam name="TException">Type of exception for which the supplied message and status code will be returned.</typeparam>
        /// <param name="message">Message used as the HttpResponseMessage content.</param>
        /// <param name="statusCode">Status code to be returned as the HttpResponseMessage StatusCode.</param>
        /// <returns>The UnhandledExceptionFilter instance for fluent purposes.</returns>
        public UnhandledExceptionFilter Register<TException>(string message, HttpStatusCode statusCode = HttpStatusCode.InternalServerError) where TException : Exception
        {
            var exceptionType = typeof(TException);
            // The message is fixed at registration and the thrown exception is ignored. The status
            // is stored as Item1 too, so it is applied again in OnException.
            var handlerTuple = new Tuple<HttpStatusCode?, Func<Exception, HttpRequestMessage, HttpResponseMessage>>(statusCode, (exception, request) => request.CreateResponse(statusCode, new HttpError(message)));
            if (Handlers.TryAdd(exceptionType, handlerTuple))
                return this;

            // If we cannot add, the key already exists so force an update instead
            if (Handlers.TryRemove(exceptionType, out var _))
            {
                Handlers.TryAdd(exceptionType, handlerTuple);
            }

            return this;
        }

        /// <summary>
        /// Registers a response handler to be used for any exceptions of the specified type.
        /// </summary>
        /// <typeparam name="TException">Type of exception for which the supplied response handler will provide the response and status code.</typeparam>
        /// <param name="handler">Handler which will receieve the exception and request to return an HttpResponseMessage instance.</param>
        /// <returns>The UnhandledExceptionFilter instance for fluent purposes.</returns>
        public UnhandledExceptionFilter Register<TException>(Func<Exception, HttpRequestMessage, HttpResponseMessage> handler) where TException : Exception
        {
            if (handler == null)
            {
                throw new ArgumentNullException(nameof(handler));
            }

            var exceptionType = typeof(TException);
            // A null status keeps whatever status the handler's response carries.
            var handlerTuple = new Tuple<HttpStatusCode?, Func<Exception, HttpRequestMessage, HttpResponseMessage>>(null, handler);
            if (Handlers.TryAdd(exceptionType, handlerTuple))
                return this;

            // If we cannot add, the key already exists so force an update instead
            if (Handlers.TryRemove(exceptionType, out var _))
            {
                Handlers.TryAdd(exceptionType, handlerTuple);
            }

            return this;
        }

        /// <summary>
        /// Unregister the TException type and its associated status code, response handler, or response 
        /// which had been previously mapped to the exception;
        /// </summary>
        /// <typeparam name="TException">Type of exception mapping to be removed.</typeparam>
        /// <returns>The UnhandledExceptionFilter instance for fluent purposes.</returns>
        public UnhandledExceptionFilter Unregister<TException>() where TException : Exception
        {
            // After removal, the type falls back to the default 500 response.
            Handlers.TryRemove(typeof(TException), out var _);

            return this;
        }
    }
}
