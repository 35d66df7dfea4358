using System.Collections.Generic;
using System.Net.Security;

namespace Communication.REST.RestApi.v0_0_9.Generated.Client
{
    /// <summary>
    /// The settings a request is built with.
    /// </summary>
    internal interface IReadableConfiguration
    {
        /// <summary>
        /// Base URL of the API, e.g. https://host:port/api/v1.
        /// </summary>
        string BasePath { get; }

        /// <summary>
        /// Bearer token sent in the Authorization header.
        /// </summary>
        string AccessToken { get; }

        /// <summary>
        /// Request timeout in milliseconds.
        /// </summary>
        int Timeout { get; }

        /// <summary>
        /// Format of dates in parameters and bodies.
        /// </summary>
        string DateTimeFormat { get; }

        /// <summary>
        /// API keys by the name of the header that carries them.
        /// </summary>
        IReadOnlyDictionary<string, string> ApiKeyPrefix { get; }

        /// <summary>
        /// Checks the server certificate; null keeps the platform's check.
        /// </summary>
        RemoteCertificateValidationCallback ServerCertificateValidationCallback { get; }

        /// <summary>
        /// The API key for the named header, or null.
        /// </summary>
        string GetApiKeyWithPrefix(string apiKeyIdentifier);
    }

    /// <summary>
    /// Settings of the generated API classes.
    /// </summary>
    internal class Configuration : IReadableConfiguration
    {
        /// <summary>
        /// Turns every response with an HTTP error status into an <see cref="ApiException"/>. A
        /// response that never came (status 0, e.g. a timeout) is returned without data, which the
        /// callers take for a timeout.
        /// </summary>
        public static readonly ExceptionFactory DefaultExceptionFactory = (methodName, response) =>
        {
            int status = (int)response.StatusCode;
            return status >= 400
                ? new ApiException(status, $"Error calling {methodName}: {response.RawContent}", response.RawContent)
                : null;
        };

        private readonly Dictionary<string, string> _ApiKeyPrefix = new Dictionary<string, string>();

        public string BasePath { get; set; }
        public string AccessToken { get; set; }
        public int Timeout { get; set; } = 100000;
        public string DateTimeFormat { get; set; } = "o";
        public IReadOnlyDictionary<string, string> ApiKeyPrefix => _ApiKeyPrefix;
        public RemoteCertificateValidationCallback ServerCertificateValidationCallback { get; set; }

        public void AddApiKeyPrefix(string apiKeyIdentifier, string prefix)
        {
            _ApiKeyPrefix[apiKeyIdentifier] = prefix;
        }

        public string GetApiKeyWithPrefix(string apiKeyIdentifier)
        {
            return _ApiKeyPrefix.TryGetValue(apiKeyIdentifier, out var value) ? value : null;
        }

        /// <summary>
        /// A new configuration with the settings of <paramref name="second"/> where it has them and
        /// those of <paramref name="first"/> elsewhere.
        /// </summary>
        public static IReadableConfiguration MergeConfigurations(IReadableConfiguration first, IReadableConfiguration second)
        {
            if (second == null) return first ?? GlobalConfiguration.Instance;

            var config = new Configuration
            {
                BasePath = second.BasePath ?? first.BasePath,
                AccessToken = second.AccessToken ?? first.AccessToken,
                Timeout = second.Timeout > 0 ? second.Timeout : first.Timeout,
                DateTimeFormat = second.DateTimeFormat ?? first.DateTimeFormat,
                ServerCertificateValidationCallback = second.ServerCertificateValidationCallback ?? first.ServerCertificateValidationCallback
            };
            foreach (var pair in first.ApiKeyPrefix) config.AddApiKeyPrefix(pair.Key, pair.Value);
            foreach (var pair in second.ApiKeyPrefix) config.AddApiKeyPrefix(pair.Key, pair.Value);
            return config;
        }
    }

    /// <summary>
    /// The settings every API class starts from.
    /// </summary>
    internal class GlobalConfiguration : Configuration
    {
        public static IReadableConfiguration Instance { get; set; } = new GlobalConfiguration();
    }
}
