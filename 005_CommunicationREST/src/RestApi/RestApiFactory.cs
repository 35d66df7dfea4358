using System;
using Communication.REST.Exceptions;
using Communication.REST.RestApi.Shared;
using Communication.REST.State;
using Logging;

namespace Communication.REST.RestApi
{
    internal static class RestApiFactory
    {
        /// <summary>
        /// The latest version of the API.
        /// </summary>
        public static Version LatestApiVersion { get; } = new(0, 0, 9);

        /// <summary>
        /// The minimal supported API version.
        /// </summary>
        public static Version MinApiVersion { get; } = new(0, 0, 9);

        /// <summary>
        /// Gets the API object matching the requested version.
        /// </summary>
        /// <param name="version">
        /// The requested API version.
        /// </param>
        /// <param name="apiConfiguration">
        /// The configuration for the API.
        /// </param>
        /// <param name="context">
        /// The current state context.
        /// </param>
        /// <exception cref="Exceptions.VersionNotSupportedException">
        /// Thrown when the requested API version is not supported.
        /// </exception>
        /// <returns>
        /// Returns an API object.
        /// </returns>
        public static IRestApi GetApi( Version version, ApiConfiguration apiConfiguration, Context context )
        {
            if ( version == null )
            {
                throw new ArgumentNullException(nameof(version));
            }

            if ( apiConfiguration == null )
            {
                throw new ArgumentNullException(nameof(apiConfiguration));
            }

            if ( context == null )
            {
                throw new ArgumentNullException(nameof(context));
            }

            var textVersion = version.Build >= 0 ? version.ToString(3) : version.ToString();

            Logger.Default().Debug($"[{nameof(RestApiFactory)}.{nameof(GetApi)}] Requesting REST API version " + textVersion);

            IRestApi? api = null;

            if ( version == new Version(0, 0, 9) )
            {
                api = new v0_0_9.RestApiImpl(context);
                api.UpdateConfiguration(apiConfiguration);
            }

            if ( api == null )
            {
                Logger.Default().Fatal($"[{nameof(RestApiFactory)}.{nameof(GetApi)}] REST API version " + textVersion + " not supported.");
                throw new VersionNotSupportedException("REST API version " + textVersion + " not supported.", MinApiVersion, LatestApiVersion, version);
            }

            Logger.Default().Info($"[{nameof(RestApiFactory)}.{nameof(GetApi)}] Using REST API version " + textVersion);
            return api;
        }
    }
}
