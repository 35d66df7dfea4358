/*
 * Every public method funnels into ExecuteAsync, which builds the URL from the stored base path,
 * the request path and the escaped query parameters, then copies headers and a JSON body from
 * RequestOptions. It sends the message on a fresh handler and client, and wraps the status, merged
 * headers, raw body and typed data in an ApiResponse. The blocking Get, Post and Put wait on that
 * same task with no cancellation token. Calls share nothing but the base path, so each request
 * carries its own configuration.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Communication.REST.RestApi.v0_0_9.Generated.Client
{
    /// <summary>
    /// Sends the requests of the generated API classes with <see cref="HttpClient"/>: the base path
    /// is fixed at construction, while timeout, certificate check and date format come from the
    /// configuration passed with each request. Bodies are JSON both ways.
    /// </summary>
    internal class ApiClient : ISynchronousClient, IAsynchronousClient
    {
        private readonly string _BaseUrl;

        public ApiClient(string basePath)
        {
            _BaseUrl = basePath;
        }

        /// <summary>
        /// GetAwaiter().GetResult() rethrows the original exception rather than an
        /// AggregateException.
        /// </summary>
        public ApiResponse<T> Get<T>(string path, RequestOptions options, IReadableConfiguration configuration = null)
            => ExecuteAsync<T>(HttpMethod.Get, path, options, configuration, CancellationToken.None).GetAwaiter().GetResult();

        public ApiResponse<T> Post<T>(string path, RequestOptions options, IReadableConfiguration configuration = null)
            => ExecuteAsync<T>(HttpMethod.Post, path, options, configuration, CancellationToken.None).GetAwaiter().GetResult();

        public ApiResponse<T> Put<T>(string path, RequestOptions options, IReadableConfiguration configuration = null)
            => ExecuteAsync<T>(HttpMethod.Put, path, options, configuration, CancellationToken.None).GetAwaiter().GetResult();

        public Task<ApiResponse<T>> GetAsync<T>(string path, RequestOptions options, IReadableConfiguration configuration = null, CancellationToken cancellationToken = default)
            => ExecuteAsync<T>(HttpMethod.Get, path, options, configuration, cancellationToken);

        public Task<ApiResponse<T>> PostAsync<T>(string path, RequestOptions options, IReadableConfiguration configuration = null, CancellationToken cancellationToken = default)
            => ExecuteAsync<T>(HttpMethod.Post, path, options, configuration, cancellationToken);

        public Task<ApiResponse<T>> PutAsync<T>(string path, RequestOptions options, IReadableConfiguration configuration = null, CancellationToken cancellationToken = default)
            => ExecuteAsync<T>(HttpMethod.Put, path, options, configuration, cancellationToken);

        /// <summary>
        /// A response that does not come (connection refused, timeout) is returned with status 0
        /// and the reason in ErrorText; only the caller's own cancellation throws.
        /// </summary>
        private async Task<ApiResponse<T>> ExecuteAsync<T>(HttpMethod method, string path, RequestOptions options,
                                                           IReadableConfiguration configuration, CancellationToken cancellationToken)
        {
            var serializerSettings = new JsonSerializerSettings { DateFormatString = configuration?.DateTimeFormat ?? "o" };

            var url = new StringBuilder(_BaseUrl?.TrimEnd('/')).Append(path);
            // Each value of a key becomes its own pair: with query {a: [1, 2], b c: [x]} the URL
            // gains ?a=1&a=2&b%20c=x.
            var separator = '?';
            foreach (var query in options.QueryParameters)
            {
                foreach (var value in query.Value)
                {
                    url.Append(separator).Append(Uri.EscapeDataString(query.Key)).Append('=').Append(Uri.EscapeDataString(value));
                    separator = '&';
                }
            }

            using var request = new HttpRequestMessage(method, url.ToString());
            // Request headers refuse Content-Type, so its first value is held back for the body
            // below, and it is dropped when there is no body.
            string contentType = null;
            foreach (var header in options.HeaderParameters)
            {
                if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    contentType = header.Value.FirstOrDefault();
                    continue;
                }
                // Added without validation so that values such as a bearer token pass unparsed;
                // the boolean result is ignored, so a header that still cannot be added is
                // skipped.
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            if (options.Data != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(options.Data, serializerSettings),
                                                    Encoding.UTF8, contentType ?? "application/json");
            }

            // Handler and client live only for this call, so one request's certificate callback or
            // timeout never carries over to another.
            using var handler = new HttpClientHandler();
            var certificateCallback = configuration?.ServerCertificateValidationCallback;
            if (certificateCallback != null)
            {
                handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => certificateCallback(message, certificate, chain, errors);
            }
            using var client = new HttpClient(handler);
            // A missing configuration or a timeout of 0 or less keeps HttpClient's 100-second
            // default; a timeout of 5000 gives 5 seconds.
            if (configuration != null && configuration.Timeout > 0)
            {
                client.Timeout = TimeSpan.FromMilliseconds(configuration.Timeout);
            }

            try
            {
                using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
                var rawContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

                var headers = new Multimap<string, string>();
                foreach (var header in response.Headers.Concat(response.Content.Headers))
                {
                    foreach (var value in header.Value) headers.Add(header.Key, value);
                }

                // Only a success status with a non-blank body is deserialized; for a 404 with a
                // JSON body, Data stays default and the body is left in RawContent for the
                // exception factory.
                T data = response.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(rawContent)
                    ? JsonConvert.DeserializeObject<T>(rawContent, serializerSettings)
                    : default;
                return new ApiResponse<T>(response.StatusCode, headers, data, rawContent);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested && (ex is HttpRequestException || ex is TaskCanceledException))
            {
                // An HttpClient timeout arrives as a TaskCanceledException while the caller's
                // token is untouched, so it lands here; other failures, such as invalid JSON in a
                // success body, propagate.
                return new ApiResponse<T>(0, null, default, null) { ErrorText = ex.Message };
            }
        }
    }
}
