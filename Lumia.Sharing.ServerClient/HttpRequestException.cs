using System;
using Windows.Web.Http;

namespace Lumia.Sharing.ServerClient
{
    /// <summary>
    /// Exception type for HTTP errors.
    /// </summary>
    public class HttpRequestException : Exception
    {
        /// <summary>
        /// Construct HttpRequestException.
        /// </summary>
        public HttpRequestException()
        {
            // StatusCode defaults to Ok, so a caught instance built without a status code reports
            // Ok even though the request did not succeed.
            StatusCode = HttpStatusCode.Ok;
        }

        /// <summary>
        /// Construct HttpRequestException
        /// </summary>
        /// <param name="message">exception message</param>
        public HttpRequestException(string message) : base(message)
        {
            // Same default as above; only the status-code constructor carries a real failure
            // status.
            StatusCode = HttpStatusCode.Ok;
        }

        /// <summary>
        /// Construct HttpRequestException
        /// </summary>
        /// <param name="message">exception message</param>
        /// <param name="e">exception</param>
        public HttpRequestException(string message, Exception e) : base(message, e)
        {
            // Used to wrap transport errors, where no HTTP status exists, so Ok is kept as the
            // default.
            StatusCode = HttpStatusCode.Ok;
        }

        /// <summary>
        /// Construct HttpRequestException
        /// </summary>
        /// <param name="message">exception message</param>
        /// <param name="statusCode">Statuscode of the http request that failed</param>
        public HttpRequestException(string message, HttpStatusCode statusCode) : base(message)
        {
            // Used for responses that arrived with a non-success status.
            StatusCode = statusCode;
        }

        /// <summary>
        /// Http status code.
        /// </summary>
        public HttpStatusCode StatusCode { get; private set; }
    }
}
