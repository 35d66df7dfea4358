namespace Communication.REST.RestApi.v0_0_9.Generated.Client
{
    /// <summary>
    /// Sends requests and blocks until the response is read.
    /// </summary>
    internal interface ISynchronousClient
    {
        ApiResponse<T> Get<T>(string path, RequestOptions options, IReadableConfiguration configuration = null);

        ApiResponse<T> Post<T>(string path, RequestOptions options, IReadableConfiguration configuration = null);

        ApiResponse<T> Put<T>(string path, RequestOptions options, IReadableConfiguration configuration = null);
    }
}
