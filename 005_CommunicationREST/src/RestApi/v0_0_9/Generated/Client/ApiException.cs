using System;

namespace Communication.REST.RestApi.v0_0_9.Generated.Client
{
    /// <summary>
    /// A failed API call: the HTTP status code (or 400 for a missing parameter) and the body that
    /// came with it.
    /// </summary>
    internal class ApiException : Exception
    {
        public int ErrorCode { get; }

        public object ErrorContent { get; }

        public ApiException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ApiException(int errorCode, string message, object errorContent) : base(message)
        {
            ErrorCode = errorCode;
            ErrorContent = errorContent;
        }
    }

    /// <summary>
    /// Decides whether a response is turned into an exception; null means it is returned as is.
    /// </summary>
    internal delegate Exception ExceptionFactory(string methodName, IApiResponse response);
}
