/*
 * Declares the client endpoints as a contract: each blocking call comes as a pair, one returning
 * the reply body and a WithHttpInfo twin returning the same type wrapped in ApiResponse, and
 * IClientsApi joins this set with the asynchronous one.
 */
using System;
using Communication.REST.RestApi.v0_0_9.Generated.Client;
using Communication.REST.RestApi.v0_0_9.Generated.Model;

namespace Communication.REST.RestApi.v0_0_9.Generated.Api
{
    /// <summary>
    /// Blocking operations of the client endpoints (/login, /logout, /pair, /startPairing, /unpair).
    /// </summary>
    internal interface IClientsApiSync : IApiAccessor
    {
        LoginResponse PostLogin(Guid? xRequestID = null);
        ApiResponse<LoginResponse> PostLoginWithHttpInfo(Guid? xRequestID = null);
        SuccessRsp PostLogout(Guid? xRequestID = null);
        ApiResponse<SuccessRsp> PostLogoutWithHttpInfo(Guid? xRequestID = null);
        /// <summary>
        /// PostPair takes the pairing code and PostStartPairing the client authentifier; like the
        /// rest, both also accept an optional request id that is null unless given.
        /// </summary>
        PairResponse PostPair(string pairingCode, Guid? xRequestID = null);
        ApiResponse<PairResponse> PostPairWithHttpInfo(string pairingCode, Guid? xRequestID = null);
        StartPairingResponse PostStartPairing(string clientAuthentifier, Guid? xRequestID = null);
        ApiResponse<StartPairingResponse> PostStartPairingWithHttpInfo(string clientAuthentifier, Guid? xRequestID = null);
        SuccessRsp PostUnpair(Guid? xRequestID = null);
        ApiResponse<SuccessRsp> PostUnpairWithHttpInfo(Guid? xRequestID = null);
    }

    internal interface IClientsApi : IClientsApiSync, IClientsApiAsync
    {
    }
}
