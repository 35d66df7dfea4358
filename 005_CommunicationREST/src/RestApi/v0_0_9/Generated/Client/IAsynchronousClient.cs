/*
 * Asynchronous counterpart of ISynchronousClient, with one method per HTTP verb used; each returns
 * a task of the typed response and takes an optional per-request configuration and a cancellation
 * token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Communication.REST.RestApi.v0_0_9.Generated.Client
{
    /// <summary>
    /// Sends requests asynchronously.
    /// </summary>
    internal interface IAsynchronousClient
    {
        Task<ApiResponse<T>> GetAsync<T>(string path, RequestOptions options, IReadableConfiguration configuration = null, CancellationToken cancellationToken = default);

        Task<ApiResponse<T>> PostAsync<T>(string path, RequestOptions options, IReadableConfiguration configuration = null, CancellationToken cancellationToken = default);

        Task<ApiResponse<T>> PutAsync<T>(string path, RequestOptions options, IReadableConfiguration configuration = null, CancellationToken cancellationToken = default);
    }
}
