/*
 * Response carrying the boiler's system configuration. The success constructor demands a non-null
 * configuration, while the error constructor leaves it null, so read SystemConfiguration only
 * after checking the status.
 */
using System;

using Communication.Common.Data.Configuration;

namespace Communication.Common.Api.Requests.System
{
    /// <summary>
    /// Represents the response of the request to get the current configuration of the boiler using a web service
    /// </summary>
    public sealed class GetSystemConfigurationResponse : AbstractResponse
    {
        /// <summary>
        /// Gets the configuration of the boiler. This might be <see langword="null"/> if the request was not successful
        /// </summary>
        public ISystemConfiguration SystemConfiguration { get; }

        /// <summary>
        /// Creates a new <see cref="GetSystemConfigurationResponse"/> which is successful
        /// </summary>
        /// <param name="systemConfiguration">The system configuration returned by the web service</param>
        /// <exception cref="ArgumentNullException">if <paramref name="systemConfiguration" /> is null</exception>
        public GetSystemConfigurationResponse(ISystemConfiguration systemConfiguration) : base()
        {
            // A success response cannot be built without a configuration; null throws
            // ArgumentNullException.
            SystemConfiguration = systemConfiguration ?? throw new ArgumentNullException(nameof(systemConfiguration));
        }

        /// <summary>
        /// Creates a new <see cref="GetSystemConfigurationResponse"/> which represents an error
        /// </summary>
        /// <param name="responseCode">The response code</param>
        public GetSystemConfigurationResponse(ResponseState.StatusCode responseCode) : base(responseCode)
        {
            // Null marks that no configuration came back, whatever code was passed.
            SystemConfiguration = null;
        }
    }
}
