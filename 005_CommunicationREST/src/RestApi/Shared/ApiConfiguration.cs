/*
 * Holds the REST connection settings: base path, API key, optional access token and request
 * timeout. The copy constructor, Clone and CloneWithTimeout each produce an independent instance.
 */
using System;

namespace Communication.REST.RestApi.Shared
{
    internal class ApiConfiguration : ICloneable
    {
        /// <summary>
        /// API-Key default value.
        /// </summary>
        internal const string X_API_KEY_DEFAULT_VALUE = "<API_KEY_PLACEHOLDER>";

        public TimeSpan Timeout { get; set; }

        public string BasePath { get; set; }

        public string ApiKey { get; set; }

        public string AccessToken { get; set; }

        /// <summary>
        /// True for any non-empty token, including a whitespace-only one assigned through the
        /// property.
        /// </summary>
        public bool HasAccessToken => !string.IsNullOrEmpty(AccessToken);
        
        /// <summary>
        /// Only basePath is validated. apiKey may be null, and Timeout stays at TimeSpan.Zero until
        /// set.
        /// </summary>
        public ApiConfiguration(string basePath, string apiKey)
        {
            if (string.IsNullOrWhiteSpace(basePath))
            {
                throw new ArgumentNullException(nameof(basePath), "Argument was null or empty");
            }

            BasePath = basePath;
            ApiKey = apiKey;
        }

        /// <summary>
        /// Runs the two-argument checks first, then requires a non-whitespace access token.
        /// </summary>
        public ApiConfiguration(string basePath, string apiKey, string accessToken) : this(basePath, apiKey)
        {
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                throw new ArgumentNullException(nameof(accessToken), "Argument was null or empty");
            }

            AccessToken = accessToken;
        }

        /// <summary>
        /// Copies the key, timeout and base path but takes the token from the argument, so a copy
        /// can carry a different token.
        /// </summary>
        public ApiConfiguration(ApiConfiguration baseConfiguration, string accessToken)
        {
            ApiKey = baseConfiguration.ApiKey;
            Timeout = baseConfiguration.Timeout;
            BasePath = baseConfiguration.BasePath;
            AccessToken = accessToken;
        }

        /// <summary>
        /// Returns a modified copy, and the original instance keeps its timeout.
        /// </summary>
        public ApiConfiguration CloneWithTimeout(TimeSpan newTimeout)
        {
            var cloned = Clone();
            cloned.Timeout = newTimeout;
            return cloned;
        }

        object ICloneable.Clone()
        {
            return Clone();
        }

        public ApiConfiguration Clone()
        {
            return new ApiConfiguration(this, AccessToken);
        }
    }
}
