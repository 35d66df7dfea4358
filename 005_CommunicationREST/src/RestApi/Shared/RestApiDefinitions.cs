using Communication.Common.Api.Requests;

namespace Communication.REST.RestApi.Shared
{
    /// <summary>
    /// Provides several REST API <see cref="Communication.Common.Api.IBoilerApi"/>-specific definitions.
    /// </summary>
    public static class RestApiDefinitions
    {
        /// <summary>
        /// Provides the minimum permission level required to force values via the REST API.
        /// </summary>
        public const Permission MIN_PERMISSION_FORCING = Permission.Service;
    }
}
