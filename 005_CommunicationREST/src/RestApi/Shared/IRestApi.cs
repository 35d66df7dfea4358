using System;
using Communication.Common.Api;
using Communication.REST.RestApi.Shared.Requests;

namespace Communication.REST.RestApi.Shared
{
    /// <summary>
    /// Interface for an API implementation allowing clients access via a REST API.
    /// </summary>
    interface IRestApi : IBoilerApi
    {
        /// <summary>
        /// Returns the version of the API.
        /// </summary>
        Version Version { get; }

        /// <summary>
        /// Returns a copy of the API configuration.
        /// </summary>
        /// <remarks>
        /// The returned configuration is a copy of the internal parameters.
        /// </remarks>
        ApiConfiguration ApiConfiguration { get; }

        /// <summary>
        /// Updates the API configuration.
        /// </summary>
        void UpdateConfiguration(ApiConfiguration configuration);

        /* ---- request handling methods ---------------------------------------------------------- */
        GetSystemVersionsResponse ProcessRequest(GetSystemVersionsRequest request);

        /// <summary>
        /// One overload per request type; the response type matches the request.
        /// </summary>
        GetDeviceIdResponse ProcessRequest(GetDeviceIdRequest request);

        /// <summary>
        /// Pairing has to succeed before RestClientLoginRequest can.
        /// </summary>
        PairDeviceResponse ProcessRequest(PairDeviceRequest request);

        RestClientLoginResponse ProcessRequest(RestClientLoginRequest request);

        RestClientLogoutResponse ProcessRequest(RestClientLogoutRequest request);

        /// <summary>
        /// Permission checks are left to the implementation.
        /// </summary>
        GetUiStructureResponse ProcessRequest(GetUiStructureRequest request);

        /* ---- shutdown and dispose -------------------------------------------------------------- */
        internal void EnterShutdownPhase();
    }
}
