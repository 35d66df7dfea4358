using System.Threading;
using System.Threading.Tasks;
using Communication.REST.RestApi.v0_0_9.Generated.Client;
using Communication.REST.RestApi.v0_0_9.Generated.Model;

namespace Communication.REST.RestApi.v0_0_9.Generated.Api
{
    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    internal interface IClientsApiAsync : IApiAccessor
    {
        #region Asynchronous Operations
        /// <summary>
        /// Logs in the user
        /// </summary>
        /// <remarks>
        /// Login a previously paired REST client towards the API.         The response is specific to the requesting REST client.          The login response is not supposed to expire.         It will remain valid until the REST client is explicitly logged out through POST /logout or the API decides to logout the REST client. 
        /// </remarks>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID"> (optional)</param>
        /// <param name="cancellationToken">A cancellation token that can be used by other objects or threads to receive notice of cancellation.</param>
        /// <returns>Task&lt;LoginResponse&gt;</returns>
        System.Threading.Tasks.Task<Model.LoginResponse> PostLoginAsync(System.Nullable<System.Guid> xRequestID = default(System.Nullable<System.Guid>), CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// API Error responses: 401 (AuthenticationRequired) 403  (Forbidden) 500 (InternalServerError) LoginRsp API Success responses: 200 Logs in the user
        /// </summary>
        /// <remarks>
        /// Login a previously paired REST client towards the API.         The response is specific to the requesting REST client.          The login response is not supposed to expire.         It will remain valid until the REST client is explicitly logged out through POST /logout or the API decides to logout the REST client. 
        /// </remarks>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID"> (optional)</param>
        /// <param name="cancellationToken">A cancellation token that can be used by other objects or threads to receive notice of cancellation.</param>
        /// <returns>Task of ApiResponse (<see cref="Communication.REST.RestApi.v0_0_9.Generated.Model.LoginResponse"/>)</returns>
        System.Threading.Tasks.Task<Communication.REST.RestApi.v0_0_9.Generated.Client.ApiResponse<Model.LoginResponse>> PostLoginWithHttpInfoAsync(System.Nullable<System.Guid> xRequestID = default(System.Nullable<System.Guid>), CancellationToken cancellationToken = default(CancellationToken));
        /// <summary>
        /// Logs out a REST client
        /// </summary>
        /// <remarks>
        /// Logs out the currently logged-in REST client towards the API.  
        /// </remarks>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID"> (optional)</param>
        /// <param name="cancellationToken">A cancellation token that can be used by other objects or threads to receive notice of cancellation.</param>
        /// <returns>Task&lt;SuccessRsp&gt;</returns>
        System.Threading.Tasks.Task<Model.SuccessRsp> PostLogoutAsync(System.Nullable<System.Guid> xRequestID = default(System.Nullable<System.Guid>), CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// API Error responses: 401 (AuthenticationRequired) 403  (Forbidden) 500 (InternalServerError) PostLogoutRsp API Success responses: 200 Logs out a REST client
        /// </summary>
        /// <remarks>
        /// Logs out the currently logged-in REST client towards the API.  
        /// </remarks>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID"> (optional)</param>
        /// <param name="cancellationToken">A cancellation token that can be used by other objects or threads to receive notice of cancellation.</param>
        /// <returns>Task of ApiResponse (<see cref="Communication.REST.RestApi.v0_0_9.Generated.Model.SuccessRsp"/>)</returns>
        System.Threading.Tasks.Task<Communication.REST.RestApi.v0_0_9.Generated.Client.ApiResponse<Model.SuccessRsp>> PostLogoutWithHttpInfoAsync(System.Nullable<System.Guid> xRequestID = default(System.Nullable<System.Guid>), CancellationToken cancellationToken = default(CancellationToken));
        /// <summary>
        /// pair a REST client with a device
        /// </summary>
        /// <remarks>
        /// Pair a new REST client with the device.    For a successful pairing, the REST client needs to send the pairing code through POST /start-pairing before and the user needs to confirm the pairing process on the appliance.
        /// </remarks>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="pairingCode"></param>
        /// <param name="xRequestID"> (optional)</param>
        /// <param name="cancellationToken">A cancellation token that can be used by other objects or threads to receive notice of cancellation.</param>
        /// <returns>Task&lt;PairResponse&gt;</returns>
        System.Threading.Tasks.Task<Model.PairResponse> PostPairAsync(string pairingCode, System.Nullable<System.Guid> xRequestID = default(System.Nullable<System.Guid>), CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// API Error responses: 400 (InvalidRequest) 403  (Forbidden) 500 (InternalServerError) PairRsp API Success responses: 200 pair a REST client with a device
        /// </summary>
        /// <remarks>
        /// Pair a new REST client with the device.    For a successful pairing, the REST client needs to send the pairing code through POST /start-pairing before and the user needs to confirm the pairing process on the appliance.
        /// </remarks>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="pairingCode"></param>
        /// <param name="xRequestID"> (optional)</param>
        /// <param name="cancellationToken">A cancellation token that can be used by other objects or threads to receive notice of cancellation.</param>
        /// <returns>Task of ApiResponse (<see cref="Communication.REST.RestApi.v0_0_9.Generated.Model.PairResponse"/>)</returns>
        System.Threading.Tasks.Task<Communication.REST.RestApi.v0_0_9.Generated.Client.ApiResponse<Model.PairResponse>> PostPairWithHttpInfoAsync(string pairingCode, System.Nullable<System.Guid> xRequestID = default(System.Nullable<System.Guid>), CancellationToken cancellationToken = default(CancellationToken));
        /// <summary>
        /// start pairing
        /// </summary>
        /// <remarks>
        /// Start pairing of a new REST client with the device.
        /// </remarks>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="clientAuthentifier"></param>
        /// <param name="xRequestID"> (optional)</param>
        /// <param name="cancellationToken">A cancellation token that can be used by other objects or threads to receive notice of cancellation.</param>
        /// <returns>Task&lt;StartPairingResponse&gt;</returns>
        System.Threading.Tasks.Task<Model.StartPairingResponse> PostStartPairingAsync(string clientAuthentifier, System.Nullable<System.Guid> xRequestID = default(System.Nullable<System.Guid>), CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// API Error responses: 400 (InvalidRequest) 403  (Forbidden) 500 (InternalServerError) StartPairingRsp API Success responses: 200 start pairing
        /// </summary>
        /// <remarks>
        /// Start pairing of a new REST client with the device.
        /// </remarks>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="clientAuthentifier"></param>
        /// <param name="xRequestID"> (optional)</param>
        /// <param name="cancellationToken">A cancellation token that can be used by other objects or threads to receive notice of cancellation.</param>
        /// <returns>Task of ApiResponse (<see cref="Communication.REST.RestApi.v0_0_9.Generated.Model.StartPairingResponse"/>)</returns>
        System.Threading.Tasks.Task<Communication.REST.RestApi.v0_0_9.Generated.Client.ApiResponse<Model.StartPairingResponse>> PostStartPairingWithHttpInfoAsync(string clientAuthentifier, System.Nullable<System.Guid> xRequestID = default(System.Nullable<System.Guid>), CancellationToken cancellationToken = default(CancellationToken));
        /// <summary>
        /// Unpairs a client from the device
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID"> (optional)</param>
        /// <param name="cancellationToken">A cancellation token that can be used by other objects or threads to receive notice of cancellation.</param>
        /// <returns>Task&lt;SuccessRsp&gt;</returns>
        System.Threading.Tasks.Task<Model.SuccessRsp> PostUnpairAsync(System.Nullable<System.Guid> xRequestID = default(System.Nullable<System.Guid>), CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// API Error responses: 400 (InvalidRequest) 401 (AuthenticationRequired) 403  (Forbidden) 500 (InternalServerError) UnpairRsp API Success responses: 200 Unpairs a client from the device
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID"> (optional)</param>
        /// <param name="cancellationToken">A cancellation token that can be used by other objects or threads to receive notice of cancellation.</param>
        /// <returns>Task of ApiResponse (<see cref="Communication.REST.RestApi.v0_0_9.Generated.Model.SuccessRsp"/>)</returns>
        System.Threading.Tasks.Task<Communication.REST.RestApi.v0_0_9.Generated.Client.ApiResponse<Model.SuccessRsp>> PostUnpairWithHttpInfoAsync(System.Nullable<System.Guid> xRequestID = default(System.Nullable<System.Guid>), CancellationToken cancellationToken = default(CancellationToken));
        #endregion Asynchronous Operations
    }
}
