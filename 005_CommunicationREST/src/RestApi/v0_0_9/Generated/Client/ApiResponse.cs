using System.Net;

namespace Communication.REST.RestApi.v0_0_9.Generated.Client
{
    /// <summary>
    /// What the exception factory needs to know about any response.
    /// </summary>
    internal interface IApiResponse
    {
        /// <summary>
        /// HTTP status code; 0 when no response was received.
        /// </summary>
        HttpStatusCode StatusCode { get; }

        Multimap<string, string> Headers { get; }

        /// <summary>
        /// The response body as received.
        /// </summary>
        string RawContent { get; }

        /// <summary>
        /// Why no response was received, if so.
        /// </summary>
        string ErrorText { get; }
    }

    /// <summary>
    /// A response with its body read as <typeparamref name="T"/>; Data is only set for a success
    /// status with a body.
    /// </summary>
    internal class ApiResponse<T> : IApiResponse
    {
        public HttpStatusCode StatusCode { get; }
        public Multimap<string, string> Headers { get; }
        public T Data { get; }
        public string RawContent { get; }
        public string ErrorText { get; set; }

        public ApiResponse(HttpStatusCode statusCode, Multimap<string, string> headers, T data, string rawContent)
        {
            StatusCode = statusCode;
            Headers = headers ?? new Multimap<string, string>();
            Data = data;
            RawContent = rawContent;
        }
    }
}
