/*
 * Library-specific response state that pairs a typed StatusCode with the integer code kept by the
 * Communicator base class. The constructor hands the same enum value, cast to int, to the base, so
 * the integer code and ResponseCode always describe the same status. AbstractResponse relies on
 * this when it compares the base integer code against Success. The enum numbers are the integers
 * that travel through the base class, so they matter more than declaration order: Forbidden is
 * declared before ServiceUnavailable but has the higher value, 10 against 9.
 */
using Communicator.Response;
using Logging;

namespace Communication.Common.Api.Requests
{
    /// <summary>
    /// Describes the state a response may have
    /// </summary>
    public class ResponseState : Communicator.Response.ResponseState
    {
        /// <summary>
        /// Enumerates the possible status codes
        /// </summary>
        public enum StatusCode
        {
            /// <summary>
            /// The request was processed successfully on the boiler.
            /// </summary>
            Success = 0,

            /// <summary>
            /// Some unknown error occurred.
            /// </summary>
            UnknownError = 1,

            /// <summary>
            /// The request timed out.
            /// </summary>
            Timeout = 2,

            /// <summary>
            /// If the browser or other client sends wrong data for the given request the server will return something based on <c>400 Bad Request</c>. This can also be thrown if the underlying data was wrong, because the client wrapper may do some more checks.
            /// </summary>
            BadRequest = 3,

            /// <summary>
            /// Since the code of this client (the one you're currently using), communiating with the web service is based on the Open API Specification (https://swagger.io/), some parts of the API might not be supported on the boiler you're trying to communicate with. This might return <c>null</c> or throw an <see cref="System.ArgumentOutOfRangeException"/>. However, that's all not tested yet.
            /// </summary>
            NotSupported = 4,

            /// <summary>
            /// Throws when a request is cancelled which means it was not processed at all
            /// </summary>
            Cancelled = 5,

            /// <summary>
            /// The got response was invalid
            /// </summary>
            InvalidResponse = 6,

            /// <summary>
            /// The got response could not pass the validation
            /// </summary>
            ValidationFailed = 7,

            /// <summary>
            /// Corresponds to <c>HTTP 401 Unauthorized</c>
            /// </summary>
            Unauthorized = 8,
            
            /// <summary>
            /// Corresponds to <c>HTTP 403 Forbidden</c>
            /// </summary>
            Forbidden = 10,
            
            /// <summary>
            /// Corresponds to <c>HTTP 503 Service Unavailable</c>
            /// </summary>
            ServiceUnavailable = 9,
        }

        /// <summary>
        /// Gets the <see cref="StatusCode"/> of the <see cref="ResponseState"/> corresponding to the one returned by a call done with this libary
        /// </summary>
        public StatusCode ResponseCode { get; private set; }

        /// <summary>
        /// Creates a new instance of a <see cref="ResponseState"/>
        /// </summary>
        /// <param name="code">The state of a response</param>
        public ResponseState(StatusCode code) : base((int)code)
        {
            // ResponseCode has a private setter and is assigned only here, so it stays equal to
            // the code given to the base constructor.
            ResponseCode = code;
        }
    }
}
