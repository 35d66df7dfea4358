using System;
using System.Linq;
using System.Net;
using System.Net.Mime;
using Communication.REST.RestApi.v0_0_9.Generated.Client;
using Communication.REST.RestApi.v0_0_9.Generated.Model;

namespace Communication.REST.RestApi.v0_0_9.Generated.Api
{
    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    internal class ClientsApi : IClientsApi, IClientsApiSync,
        Communication.REST.RestApi.v0_0_9.Generated.Client.IApiAccessor, IClientsApiAsync
    {
        /// <summary>
        /// The field starts as a factory that always returns null, so no response is ever turned
        /// into an exception. Every constructor replaces it with the default factory. If it is set
        /// to null later, the request methods skip the check and hand back failed responses as they
        /// are.
        /// </summary>
        private Communication.REST.RestApi.v0_0_9.Generated.Client.ExceptionFactory _exceptionFactory = (name, response) => null;

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientsApi"/> class
        /// using the global configuration's base path.
        /// </summary>
        public ClientsApi() : this((string) null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientsApi"/> class
        /// using the supplied base path
        /// </summary>
        /// <param name="basePath">The target service's base path in URL format.</param>
        public ClientsApi(string basePath)
        {
            // The parameterless constructor passes a null base path here. The new Configuration is
            // merged over the global instance, so values not set on it come from
            // GlobalConfiguration.Instance as of this moment.
            this.Configuration =
                Communication.REST.RestApi.v0_0_9.Generated.Client.Configuration.MergeConfigurations(
                    Communication.REST.RestApi.v0_0_9.Generated.Client.GlobalConfiguration.Instance,
                    new Configuration {BasePath = basePath});

            // Both clients take their base path once, from the merged configuration. Replacing
            // Configuration later does not move requests to another host.
            this.Client =
                new Communication.REST.RestApi.v0_0_9.Generated.Client.ApiClient(this.Configuration.BasePath);

            // The blocking and async methods use two separate client instances. Anything set on
            // one instance does not apply to the other.
            this.AsynchronousClient =
                new Communication.REST.RestApi.v0_0_9.Generated.Client.ApiClient(this.Configuration.BasePath);

            // The default factory replaces the field's always-null factory, so responses can
            // become exceptions from here on.
            this.ExceptionFactory =
                Communication.REST.RestApi.v0_0_9.Generated.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientsApi"/> class
        /// </summary>
        /// <param name="configuration">An instance of Configuration</param>
        public ClientsApi(Communication.REST.RestApi.v0_0_9.Generated.Client.Configuration configuration)
        {
            // A null configuration is rejected before merging, so the global instance is never
            // used alone through this constructor.
            if (configuration == null) throw new ArgumentNullException("configuration");

            // The supplied configuration is merged over the global instance rather than used as
            // is. Values it does not set come from GlobalConfiguration.Instance.
            this.Configuration =
                Communication.REST.RestApi.v0_0_9.Generated.Client.Configuration.MergeConfigurations(
                    Communication.REST.RestApi.v0_0_9.Generated.Client.GlobalConfiguration.Instance, configuration);

            // The base path comes from the merged result, not directly from the supplied object,
            // so a global base path applies when the supplied one is not set.
            this.Client =
                new Communication.REST.RestApi.v0_0_9.Generated.Client.ApiClient(this.Configuration.BasePath);

            this.AsynchronousClient =
                new Communication.REST.RestApi.v0_0_9.Generated.Client.ApiClient(this.Configuration.BasePath);

            // As in the other constructors, the default factory is installed, so a multicast or
            // null factory can only be set after construction.
            ExceptionFactory = Communication.REST.RestApi.v0_0_9.Generated.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientsApi"/> class
        /// using a Configuration object and client instance.
        /// </summary>
        /// <param name="client">The client interface for synchronous API access.</param>
        /// <param name="asyncClient">The client interface for asynchronous API access.</param>
        /// <param name="configuration">The configuration object.</param>
        public ClientsApi(
            Communication.REST.RestApi.v0_0_9.Generated.Client.ISynchronousClient client,
            Communication.REST.RestApi.v0_0_9.Generated.Client.IAsynchronousClient asyncClient,
            Communication.REST.RestApi.v0_0_9.Generated.Client.IReadableConfiguration configuration)
        {
            // All three arguments are required, because each request method dereferences its
            // client and Configuration without a null check.
            if (client == null) throw new ArgumentNullException("client");
            if (asyncClient == null) throw new ArgumentNullException("asyncClient");
            if (configuration == null) throw new ArgumentNullException("configuration");

            this.Client = client;
            this.AsynchronousClient = asyncClient;
            // The configuration is stored as given and not merged with
            // GlobalConfiguration.Instance, so global settings such as the API key do not apply to
            // instances built this way.
            this.Configuration = configuration;
            // The injected clients are used as they are. Only the exception factory is set to the
            // default here.
            this.ExceptionFactory =
                Communication.REST.RestApi.v0_0_9.Generated.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Gets the base path of the API client.
        /// </summary>
        /// <value>The base path</value>
        public String GetBasePath()
        {
            // This reads the current Configuration. The clients keep the base path they were built
            // with, so after Configuration is replaced the value returned here can differ from the
            // host actually called.
            return this.Configuration.BasePath;
        }

        /// <summary>
        /// Gets or sets the configuration object
        /// </summary>
        /// <value>An instance of the Configuration</value>
        public Communication.REST.RestApi.v0_0_9.Generated.Client.IReadableConfiguration Configuration { get; set; }

        /// <summary>
        /// Provides a factory method hook for the creation of exceptions.
        /// </summary>
        public Communication.REST.RestApi.v0_0_9.Generated.Client.ExceptionFactory ExceptionFactory
        {
            get
            {
                // Reading this property throws when several handlers have been combined into one
                // delegate. Every request method reads it after the response arrives, so a
                // multicast factory makes each call throw InvalidOperationException even when the
                // request itself succeeded. Assign a single delegate only.
                if (_exceptionFactory != null && _exceptionFactory.GetInvocationList().Length > 1)
                {
                    throw new InvalidOperationException("Multicast delegate for ExceptionFactory is unsupported.");
                }

                // A single delegate or null passes the check unchanged. Callers test for null
                // before invoking it.
                return _exceptionFactory;
            }
            // The setter accepts anything, including multicast delegates and null. The rule above
            // is enforced only when the value is read.
            set { _exceptionFactory = value; }
        }

        /// <summary>
        /// Gets the synchronous client
        /// </summary>
        public Communication.REST.RestApi.v0_0_9.Generated.Client.ISynchronousClient Client { get; set; }

        /// <summary>
        /// Gets the asynchronous client
        /// </summary>
        /// <value>An instance of the IAsynchronousClient</value>
        public Communication.REST.RestApi.v0_0_9.Generated.Client.IAsynchronousClient AsynchronousClient { get; set; }

        /// <summary>
        /// Login for clients This endpoint allows clients to login.  # Error Handling  ## unpaired  A client calling this endpoint without valid credentials will receive code &#x60;unpaired&#x60; as reason. This means that the client should stop sending login requests and pair again first.  ## alreadyLoggedIn  Theoretically clients could loose their session without the others knowledge (for example the server does not save sessions to files and everything else reboots). All clients will receive a &#x60;login&#x60; over the websockets API that fails with &#x60;alreadyLoggedIn&#x60;. The client calling this endpoint will receive code &#x60;alreadyLoggedIn&#x60;. This means that the client should stop sending login requests and pair again first.
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">ID of this request set by the client (optional)</param>
        /// <returns>LoginResponse</returns>
        public LoginResponse PostLogin(Guid? xRequestID = default(Guid?))
        {
            // Only the deserialized body is returned. Status code and headers are dropped, so use
            // PostLoginWithHttpInfo when they matter.
            ApiResponse<LoginResponse> localVarResponse = PostLoginWithHttpInfo(xRequestID);
            return localVarResponse.Data;
        }

        /// <summary>
        /// Login for clients This endpoint allows clients to login.  # Error Handling  ## unpaired  A client calling this endpoint without valid credentials will receive code &#x60;unpaired&#x60; as reason. This means that the client should stop sending login requests and pair again first.  ## alreadyLoggedIn  Theoretically clients could loose their session without the others knowledge (for example the server does not save sessions to files and everything else reboots). All clients will receive a &#x60;login&#x60; over the websockets API that fails with &#x60;alreadyLoggedIn&#x60;. The client calling this endpoint will receive code &#x60;alreadyLoggedIn&#x60;. This means that the client should stop sending login requests and pair again first.
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">ID of this request set by the client (optional)</param>
        /// <returns>ApiResponse of LoginResponse</returns>
        public Communication.REST.RestApi.v0_0_9.Generated.Client.ApiResponse<LoginResponse> PostLoginWithHttpInfo(
            Guid? xRequestID = default(Guid?))
        {
            // A fresh options object is built for every call, so headers from one request never
            // carry over to the next.
            Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions localVarRequestOptions =
                new Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions();

            // The login request has no body, so no content types are offered. The null check below
            // is what keeps a Content-Type header off the request when none is chosen.
            string[] _contentTypes = new string[]
            {
            };

            // to determine the Content-Type header
            string _contentType =
                Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (_contentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", _contentType);

            // to determine the Accept header
            String[] _accepts = new String[] {"application/json"};
            // Only JSON is offered as an acceptable response type, matching the LoginResponse
            // being deserialized.
            var localVarHttpHeaderAccept =
                Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            // The X-Request-ID header is sent only when the caller supplies an ID. A null ID
            // leaves it out rather than sending an empty value.
            if (xRequestID != null)
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID",
                    Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.ParameterToString(
                        (object) xRequestID)); // header parameter
            // The API key, with its configured prefix, is looked up twice and sent only when the
            // lookup gives a non-empty string. No key configured means no x-api-key header at all.
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key")))
                localVarRequestOptions.HeaderParameters.Add("x-api-key",
                    this.Configuration.GetApiKeyWithPrefix("x-api-key"));

            // make the HTTP request
            var localVarResponse = this.Client.Post<LoginResponse>("/login", localVarRequestOptions,
                this.Configuration);

            if (ExceptionFactory != null)
            {
                // The operation name passed to the factory is the same for the blocking and async
                // forms, so the factory cannot tell them apart.
                Exception exception = ExceptionFactory("PostLogin", localVarResponse);
                // A null result from the factory means the response is accepted and returned to
                // the caller unchanged.
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Login for clients This endpoint allows clients to login.  # Error Handling  ## unpaired  A client calling this endpoint without valid credentials will receive code &#x60;unpaired&#x60; as reason. This means that the client should stop sending login requests and pair again first.  ## alreadyLoggedIn  Theoretically clients could loose their session without the others knowledge (for example the server does not save sessions to files and everything else reboots). All clients will receive a &#x60;login&#x60; over the websockets API that fails with &#x60;alreadyLoggedIn&#x60;. The client calling this endpoint will receive code &#x60;alreadyLoggedIn&#x60;. This means that the client should stop sending login requests and pair again first.
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">ID of this request set by the client (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of LoginResponse</returns>
        public async System.Threading.Tasks.Task<LoginResponse> PostLoginAsync(Guid? xRequestID = default(Guid?),
            System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // ConfigureAwait(false) keeps the continuation off the caller's synchronization
            // context, so callers that block on this task from a UI thread do not deadlock on it.
            Communication.REST.RestApi.v0_0_9.Generated.Client.ApiResponse<LoginResponse> localVarResponse =
                await this.PostLoginWithHttpInfoAsync(xRequestID, cancellationToken).ConfigureAwait(false);
            // As in the blocking form, only the body is returned.
            return localVarResponse.Data;
        }

        /// <summary>
        /// Login for clients This endpoint allows clients to login.  # Error Handling  ## unpaired  A client calling this endpoint without valid credentials will receive code &#x60;unpaired&#x60; as reason. This means that the client should stop sending login requests and pair again first.  ## alreadyLoggedIn  Theoretically clients could loose their session without the others knowledge (for example the server does not save sessions to files and everything else reboots). All clients will receive a &#x60;login&#x60; over the websockets API that fails with &#x60;alreadyLoggedIn&#x60;. The client calling this endpoint will receive code &#x60;alreadyLoggedIn&#x60;. This means that the client should stop sending login requests and pair again first.
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">ID of this request set by the client (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (LoginResponse)</returns>
        public async System.Threading.Tasks.Task<Communication.REST.RestApi.v0_0_9.Generated.Client.ApiResponse<LoginResponse>> PostLoginWithHttpInfoAsync(
            Guid? xRequestID = default(Guid?),
            System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions localVarRequestOptions =
                new Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions();

            string[] _contentTypes = new string[]
            {
            };

            // to determine the Content-Type header
            string _contentType =
                Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (_contentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", _contentType);

            // to determine the Accept header
            String[] _accepts = new String[] {"application/json"};
            var localVarHttpHeaderAccept =
                Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            // The request ID is optional here too. A null ID omits the header.
            if (xRequestID != null)
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID",
                    Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.ParameterToString(
                        (object) xRequestID)); // header parameter
            // The key is sent only when non-empty. The lookup is repeated for the value itself.
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key")))
                localVarRequestOptions.HeaderParameters.Add("x-api-key",
                    this.Configuration.GetApiKeyWithPrefix("x-api-key"));

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient
                .PostAsync<LoginResponse>("/login", localVarRequestOptions, this.Configuration,
                    cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                // The name matches the blocking form, "PostLogin", not the async method name.
                Exception exception = ExceptionFactory("PostLogin", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Logout for clients This endpoint allows clients to logout.  # Error Handling  ## unpaired  A client calling this endpoint without a valid token will receive code &#x60;unpaired&#x60; as reason. This means that the client should stop sending logout requests and pair again first.  ## unknownSession  Theoretically clients could loose their session without the others knowledge (for example the server does not save sessions to files and everything else reboots). All clients will receive a &#x60;login&#x60; over the websockets API that fails with &#x60;alreadyLoggedIn&#x60;. The client calling this endpoint will receive code &#x60;unknownSession&#x60;. This means that the client should stop sending logout requests and pair again first.
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">ID of this request set by the client (optional)</param>
        /// <returns>SuccessRsp</returns>
        public SuccessRsp PostLogout(Guid? xRequestID = default(Guid?))
        {
            // Status and headers are dropped. Only the SuccessRsp body is returned.
            ApiResponse<SuccessRsp> localVarResponse = PostLogoutWithHttpInfo(xRequestID);
            return localVarResponse.Data;
        }

        /// <summary>
        /// Logout for clients This endpoint allows clients to logout.  # Error Handling  ## unpaired  A client calling this endpoint without a valid token will receive code &#x60;unpaired&#x60; as reason. This means that the client should stop sending logout requests and pair again first.  ## unknownSession  Theoretically clients could loose their session without the others knowledge (for example the server does not save sessions to files and everything else reboots). All clients will receive a &#x60;login&#x60; over the websockets API that fails with &#x60;alreadyLoggedIn&#x60;. The client calling this endpoint will receive code &#x60;unknownSession&#x60;. This means that the client should stop sending logout requests and pair again first.
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">ID of this request set by the client (optional)</param>
        /// <returns>ApiResponse of SuccessRsp</returns>
        public Communication.REST.RestApi.v0_0_9.Generated.Client.ApiResponse<SuccessRsp> PostLogoutWithHttpInfo(
            Guid? xRequestID = default(Guid?))
        {
            Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions localVarRequestOptions =
                new Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions();

            string[] _contentTypes = new string[]
            {
            };

            // to determine the Content-Type header
            string _contentType =
                Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (_contentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", _contentType);

            // to determine the Accept header
            String[] _accepts = new String[] {"application/json"};
            var localVarHttpHeaderAccept =
                Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            if (xRequestID != null)
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID",
                    Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.ParameterToString(
                        (object) xRequestID)); // header parameter
            // The API key header is added before the bearer token, and both go on the same
            // request. Logout sends both when both are configured.
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key")))
                localVarRequestOptions.HeaderParameters.Add("x-api-key",
                    this.Configuration.GetApiKeyWithPrefix("x-api-key"));
            // authentication (ClientToken) required
            if (!String.IsNullOrEmpty(this.Configuration.AccessToken) &&
                !localVarRequestOptions.HeaderParameters.ContainsKey("Authorization"))
            {
                // The bearer token is added only when the configured AccessToken is non-empty and
                // no Authorization header is already present. Because the options object was
                // created empty in this method, the token is always sent when it is set. An empty
                // token sends no Authorization header.
                localVarRequestOptions.HeaderParameters.Add("Authorization",
                    "Bearer " + this.Configuration.AccessToken);
            }

            // make the HTTP request
            var localVarResponse =
                this.Client.Post<SuccessRsp>("/logout", localVarRequestOptions, this.Configuration);

            if (ExceptionFactory != null)
            {
                // A factory that returns null lets an error response through, and its Data may
                // then be unset.
                Exception exception = ExceptionFactory("PostLogout", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Logout for clients This endpoint allows clients to logout.  # Error Handling  ## unpaired  A client calling this endpoint without a valid token will receive code &#x60;unpaired&#x60; as reason. This means that the client should stop sending logout requests and pair again first.  ## unknownSession  Theoretically clients could loose their session without the others knowledge (for example the server does not save sessions to files and everything else reboots). All clients will receive a &#x60;login&#x60; over the websockets API that fails with &#x60;alreadyLoggedIn&#x60;. The client calling this endpoint will receive code &#x60;unknownSession&#x60;. This means that the client should stop sending logout requests and pair again first.
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">ID of this request set by the client (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of SuccessRsp</returns>
        public async System.Threading.Tasks.Task<SuccessRsp> PostLogoutAsync(Guid? xRequestID = default(Guid?),
            System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            Communication.REST.RestApi.v0_0_9.Generated.Client.ApiResponse<SuccessRsp> localVarResponse =
                await this.PostLogoutWithHttpInfoAsync(xRequestID, cancellationToken).ConfigureAwait(false);
            // Only the body is returned from the async form.
            return localVarResponse.Data;
        }

        /// <summary>
        /// Logout for clients This endpoint allows clients to logout.  # Error Handling  ## unpaired  A client calling this endpoint without a valid token will receive code &#x60;unpaired&#x60; as reason. This means that the client should stop sending logout requests and pair again first.  ## unknownSession  Theoretically clients could loose their session without the others knowledge (for example the server does not save sessions to files and everything else reboots). All clients will receive a &#x60;login&#x60; over the websockets API that fails with &#x60;alreadyLoggedIn&#x60;. The client calling this endpoint will receive code &#x60;unknownSession&#x60;. This means that the client should stop sending logout requests and pair again first.
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">ID of this request set by the client (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (SuccessRsp)</returns>
        public async System.Threading.Tasks.Task<Communication.REST.RestApi.v0_0_9.Generated.Client.ApiResponse<SuccessRsp>> PostLogoutWithHttpInfoAsync(
            Guid? xRequestID = default(Guid?),
            System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions localVarRequestOptions =
                new Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions();

            string[] _contentTypes = new string[]
            {
            };

            // to determine the Content-Type header
            string _contentType =
                Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (_contentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", _contentType);

            // to determine the Accept header
            String[] _accepts = new String[] {"application/json"};
            var localVarHttpHeaderAccept =
                Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            if (xRequestID != null)
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID",
                    Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.ParameterToString(
                        (object) xRequestID)); // header parameter
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key")))
                localVarRequestOptions.HeaderParameters.Add("x-api-key",
                    this.Configuration.GetApiKeyWithPrefix("x-api-key"));
            // authentication (ClientToken) required
            if (!String.IsNullOrEmpty(this.Configuration.AccessToken) &&
                !localVarRequestOptions.HeaderParameters.ContainsKey("Authorization"))
            {
                // The same rule as the blocking form applies: the token goes out as "Bearer "
                // followed by the configured value, and only when that value is non-empty.
                localVarRequestOptions.HeaderParameters.Add("Authorization",
                    "Bearer " + this.Configuration.AccessToken);
            }

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.PostAsync<SuccessRsp>("/logout",
                localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                // The name "PostLogout" is shared by the blocking and async forms.
                Exception exception = ExceptionFactory("PostLogout", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Pair This endpoint allows clients to pair with the device specified in the pairing code.  # Error Handling  ## pairingCodeTimedOut  If a client provides a valid pairing code but the device is not in pairing mode it will receive status code 409 with this error message. If the client gets this message it should abort the pairing process.  ## pairingCodeUnknown  If a client provides a pairing code that is unknown it will receive the 400 with this reason. If the error is not cased by a typo the user should update the app and try again. Then the client should abort the pairing process.  ## pairingDatabaseUnavailable  This is a server side error. This should never happen. Try again later.  ## databaseUnavailable  This is a server side error. This should never happen. Try again later.
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="pairingCode">The pairing code received from &#x60;/startPairing&#x60;.</param>
        /// <param name="xRequestID">ID of this request set by the client (optional)</param>
        /// <returns>PairResponse</returns>
        public PairResponse PostPair(string pairingCode, Guid? xRequestID = default(Guid?))
        {
            // The pairing code is passed through unchanged. Null is rejected in the method below
            // before any request is sent.
            ApiResponse<PairResponse> localVarResponse = PostPairWithHttpInfo(pairingCode, xRequestID);
            return localVarResponse.Data;
        }

        /// <summary>
        /// Pair This endpoint allows clients to pair with the device specified in the pairing code.  # Error Handling  ## pairingCodeTimedOut  If a client provides a valid pairing code but the device is not in pairing mode it will receive status code 409 with this error message. If the client gets this message it should abort the pairing process.  ## pairingCodeUnknown  If a client provides a pairing code that is unknown it will receive the 400 with this reason. If the error is not cased by a typo the user should update the app and try again. Then the client should abort the pairing process.  ## pairingDatabaseUnavailable  This is a server side error. This should never happen. Try again later.  ## databaseUnavailable  This is a server side error. This should never happen. Try again later.
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="pairingCode">The pairing code received from &#x60;/startPairing&#x60;.</param>
        /// <param name="xRequestID">ID of this request set by the client (optional)</param>
        /// <returns>ApiResponse of PairResponse</returns>
        public Communication.REST.RestApi.v0_0_9.Generated.Client.ApiResponse<PairResponse> PostPairWithHttpInfo(
            string pairingCode, Guid? xRequestID = default(Guid?))
        {
            // verify the required parameter 'pairingCode' is set
            if (pairingCode == null)
                throw new Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException(400,
                    "Missing required parameter 'pairingCode' when calling ClientsApi->PostPair");

            // This point is reached only with a non-null pairing code. The ApiException with code
            // 400 above is raised locally and never reaches the network. An empty string is not
            // rejected and is sent as is.
            Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions localVarRequestOptions =
                new Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions();

            string[] _contentTypes = new string[]
            {
            };

            // to determine the Content-Type header
            string _contentType =
                Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (_contentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", _contentType);

            // to determine the Accept header
            String[] _accepts = new String[] {"application/json"};
            var localVarHttpHeaderAccept =
                Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            // The pairing code travels as a query parameter on the POST, not in a body, which is
            // why no content type is offered.
            localVarRequestOptions.QueryParameters.Add(
                Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.ParameterToMultiMap("", "pairingCode",
                    pairingCode));
            if (xRequestID != null)
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID",
                    Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.ParameterToString(
                        (object) xRequestID)); // header parameter
            // Pairing sends no bearer token. Only the optional request ID and the API key are
            // attached.
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key")))
                localVarRequestOptions.HeaderParameters.Add("x-api-key",
                    this.Configuration.GetApiKeyWithPrefix("x-api-key"));

            // make the HTTP request
            var localVarResponse =
                this.Client.Post<PairResponse>("/pair", localVarRequestOptions, this.Configuration);

            if (ExceptionFactory != null)
            {
                // Failed pairing responses reach the caller only through this factory. With the
                // default installed they become exceptions, and with a null-returning factory they
                // come back as ordinary responses.
                Exception exception = ExceptionFactory("PostPair", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Pair This endpoint allows clients to pair with the device specified in the pairing code.  # Error Handling  ## pairingCodeTimedOut  If a client provides a valid pairing code but the device is not in pairing mode it will receive status code 409 with this error message. If the client gets this message it should abort the pairing process.  ## pairingCodeUnknown  If a client provides a pairing code that is unknown it will receive the 400 with this reason. If the error is not cased by a typo the user should update the app and try again. Then the client should abort the pairing process.  ## pairingDatabaseUnavailable  This is a server side error. This should never happen. Try again later.  ## databaseUnavailable  This is a server side error. This should never happen. Try again later.
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="pairingCode">The pairing code received from &#x60;/startPairing&#x60;.</param>
        /// <param name="xRequestID">ID of this request set by the client (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of PairResponse</returns>
        public async System.Threading.Tasks.Task<PairResponse> PostPairAsync(string pairingCode,
            Guid? xRequestID = default(Guid?),
            System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            Communication.REST.RestApi.v0_0_9.Generated.Client.ApiResponse<PairResponse> localVarResponse =
                await this.PostPairWithHttpInfoAsync(pairingCode, xRequestID, cancellationToken)
                    .ConfigureAwait(false);
            // Only the PairResponse body is returned.
            return localVarResponse.Data;
        }

        /// <summary>
        /// Pair This endpoint allows clients to pair with the device specified in the pairing code.  # Error Handling  ## pairingCodeTimedOut  If a client provides a valid pairing code but the device is not in pairing mode it will receive status code 409 with this error message. If the client gets this message it should abort the pairing process.  ## pairingCodeUnknown  If a client provides a pairing code that is unknown it will receive the 400 with this reason. If the error is not cased by a typo the user should update the app and try again. Then the client should abort the pairing process.  ## pairingDatabaseUnavailable  This is a server side error. This should never happen. Try again later.  ## databaseUnavailable  This is a server side error. This should never happen. Try again later.
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="pairingCode">The pairing code received from &#x60;/startPairing&#x60;.</param>
        /// <param name="xRequestID">ID of this request set by the client (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (PairResponse)</returns>
        public async System.Threading.Tasks.Task<Communication.REST.RestApi.v0_0_9.Generated.Client.ApiResponse<PairResponse>> PostPairWithHttpInfoAsync(
            string pairingCode, Guid? xRequestID = default(Guid?),
            System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // verify the required parameter 'pairingCode' is set
            if (pairingCode == null)
                throw new Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException(400,
                    "Missing required parameter 'pairingCode' when calling ClientsApi->PostPair");

            // As in the blocking form, a null code fails locally with a 400 ApiException and an
            // empty code is sent.
            Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions localVarRequestOptions =
                new Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions();

            string[] _contentTypes = new string[]
            {
            };

            // to determine the Content-Type header
            string _contentType =
                Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (_contentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", _contentType);

            // to determine the Accept header
            String[] _accepts = new String[] {"application/json"};
            var localVarHttpHeaderAccept =
                Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            // The query parameter has the same name as in the blocking form, so both forms hit the
            // server identically.
            localVarRequestOptions.QueryParameters.Add(
                Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.ParameterToMultiMap("", "pairingCode",
                    pairingCode));
            if (xRequestID != null)
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID",
                    Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.ParameterToString(
                        (object) xRequestID)); // header parameter
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key")))
                localVarRequestOptions.HeaderParameters.Add("x-api-key",
                    this.Configuration.GetApiKeyWithPrefix("x-api-key"));

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient
                .PostAsync<PairResponse>("/pair", localVarRequestOptions, this.Configuration, cancellationToken)
                .ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                // The name "PostPair" is shared by both forms.
                Exception exception = ExceptionFactory("PostPair", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Start pairing This endpoint returns a pairing code to the caller. The pairing code is valid for approximately 60 seconds. Authorization is not required.  # Error Handling  ## pairingDeclined  If the user declines pairing on the device this will not immediately result in an error. It is the client\&#39;s duty to call this endpoint until it receives an error (suggested is to do so every 5 seconds). Clients should consider their pairing process completed either when they get an error from &#x60;/startPairing&#x60;. Then Clients should try to pair with this code using &#x60;/pair&#x60;.
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="clientAuthentifier">The clientAuthentifier is a string that the client can save. The server will implode if the clientAuthentifier changes. Thus the clientAuthentifier must never be in a file at the clientside that the user can change. NEVER USE THE APP PACKAGE NAME AS CLIENT AUTHENTIFIER!</param>
        /// <param name="xRequestID">ID of this request set by the client (optional)</param>
        /// <returns>StartPairingResponse</returns>
        public StartPairingResponse PostStartPairing(string clientAuthentifier, Guid? xRequestID = default(Guid?))
        {
            // The client authentifier is forwarded unchanged. Null is rejected below before any
            // request.
            ApiResponse<StartPairingResponse> localVarResponse =
                PostStartPairingWithHttpInfo(clientAuthentifier, xRequestID);
            return localVarResponse.Data;
        }

        /// <summary>
        /// Start pairing This endpoint returns a pairing code to the caller. The pairing code is valid for approximately 60 seconds. Authorization is not required.  # Error Handling  ## pairingDeclined  If the user declines pairing on the device this will not immediately result in an error. It is the client\&#39;s duty to call this endpoint until it receives an error (suggested is to do so every 5 seconds). Clients should consider their pairing process completed either when they get an error from &#x60;/startPairing&#x60;. Then Clients should try to pair with this code using &#x60;/pair&#x60;.
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="clientAuthentifier">The clientAuthentifier is a string that the client can save. The server will implode if the clientAuthentifier changes. Thus the clientAuthentifier must never be in a file at the clientside that the user can change. NEVER USE THE APP PACKAGE NAME AS CLIENT AUTHENTIFIER!</param>
        /// <param name="xRequestID">ID of this request set by the client (optional)</param>
        /// <returns>ApiResponse of StartPairingResponse</returns>
        public Communication.REST.RestApi.v0_0_9.Generated.Client.ApiResponse<StartPairingResponse>
            PostStartPairingWithHttpInfo(string clientAuthentifier, Guid? xRequestID = default(Guid?))
        {
            // verify the required parameter 'clientAuthentifier' is set
            if (clientAuthentifier == null)
                throw new Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException(400,
                    "Missing required parameter 'clientAuthentifier' when calling ClientsApi->PostStartPairing");

            // This point is reached only with a non-null authentifier. An empty string passes the
            // check and is sent.
            Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions localVarRequestOptions =
                new Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions();

            string[] _contentTypes = new string[]
            {
            };

            // to determine the Content-Type header
            string _contentType =
                Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (_contentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", _contentType);

            // to determine the Accept header
            String[] _accepts = new String[] {"application/json"};
            var localVarHttpHeaderAccept =
                Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            // The authentifier is sent in the query string of the POST, so it appears in the
            // request URL.
            localVarRequestOptions.QueryParameters.Add(
                Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.ParameterToMultiMap("",
                    "clientAuthentifier", clientAuthentifier));
            if (xRequestID != null)
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID",
                    Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.ParameterToString(
                        (object) xRequestID)); // header parameter
            // No bearer token is attached here. Only the API key is sent when configured.
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key")))
                localVarRequestOptions.HeaderParameters.Add("x-api-key",
                    this.Configuration.GetApiKeyWithPrefix("x-api-key"));

            // make the HTTP request
            var localVarResponse =
                this.Client.Post<StartPairingResponse>("/startPairing", localVarRequestOptions, this.Configuration);

            if (ExceptionFactory != null)
            {
                // Each polling call goes through the factory. With the default factory, an error
                // response arrives as an exception, which is how a polling loop would see the
                // error the endpoint returns to end pairing.
                Exception exception = ExceptionFactory("PostStartPairing", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Start pairing This endpoint returns a pairing code to the caller. The pairing code is valid for approximately 60 seconds. Authorization is not required.  # Error Handling  ## pairingDeclined  If the user declines pairing on the device this will not immediately result in an error. It is the client\&#39;s duty to call this endpoint until it receives an error (suggested is to do so every 5 seconds). Clients should consider their pairing process completed either when they get an error from &#x60;/startPairing&#x60;. Then Clients should try to pair with this code using &#x60;/pair&#x60;.
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="clientAuthentifier">The clientAuthentifier is a string that the client can save. The server will implode if the clientAuthentifier changes. Thus the clientAuthentifier must never be in a file at the clientside that the user can change. NEVER USE THE APP PACKAGE NAME AS CLIENT AUTHENTIFIER!</param>
        /// <param name="xRequestID">ID of this request set by the client (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of StartPairingResponse</returns>
        public async System.Threading.Tasks.Task<StartPairingResponse> PostStartPairingAsync(
            string clientAuthentifier, Guid? xRequestID = default(Guid?),
            System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            Communication.REST.RestApi.v0_0_9.Generated.Client.ApiResponse<StartPairingResponse> localVarResponse =
                await this.PostStartPairingWithHttpInfoAsync(clientAuthentifier, xRequestID, cancellationToken)
                    .ConfigureAwait(false);
            // Only the StartPairingResponse body is returned.
            return localVarResponse.Data;
        }

        /// <summary>
        /// Start pairing This endpoint returns a pairing code to the caller. The pairing code is valid for approximately 60 seconds. Authorization is not required.  # Error Handling  ## pairingDeclined  If the user declines pairing on the device this will not immediately result in an error. It is the client\&#39;s duty to call this endpoint until it receives an error (suggested is to do so every 5 seconds). Clients should consider their pairing process completed either when they get an error from &#x60;/startPairing&#x60;. Then Clients should try to pair with this code using &#x60;/pair&#x60;.
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="clientAuthentifier">The clientAuthentifier is a string that the client can save. The server will implode if the clientAuthentifier changes. Thus the clientAuthentifier must never be in a file at the clientside that the user can change. NEVER USE THE APP PACKAGE NAME AS CLIENT AUTHENTIFIER!</param>
        /// <param name="xRequestID">ID of this request set by the client (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (StartPairingResponse)</returns>
        public async System.Threading.Tasks.Task<Communication.REST.RestApi.v0_0_9.Generated.Client.ApiResponse<StartPairingResponse>>
            PostStartPairingWithHttpInfoAsync(string clientAuthentifier, Guid? xRequestID = default(Guid?),
                System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // verify the required parameter 'clientAuthentifier' is set
            if (clientAuthentifier == null)
                throw new Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException(400,
                    "Missing required parameter 'clientAuthentifier' when calling ClientsApi->PostStartPairing");

            Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions localVarRequestOptions =
                new Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions();

            string[] _contentTypes = new string[]
            {
            };

            // to determine the Content-Type header
            string _contentType =
                Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (_contentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", _contentType);

            // to determine the Accept header
            String[] _accepts = new String[] {"application/json"};
            var localVarHttpHeaderAccept =
                Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            // This is the same query parameter as in the blocking form.
            localVarRequestOptions.QueryParameters.Add(
                Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.ParameterToMultiMap("",
                    "clientAuthentifier", clientAuthentifier));
            if (xRequestID != null)
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID",
                    Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.ParameterToString(
                        (object) xRequestID)); // header parameter
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key")))
                localVarRequestOptions.HeaderParameters.Add("x-api-key",
                    this.Configuration.GetApiKeyWithPrefix("x-api-key"));

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient
                .PostAsync<StartPairingResponse>("/startPairing", localVarRequestOptions, this.Configuration,
                    cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                // The name "PostStartPairing" is shared by both forms.
                Exception exception = ExceptionFactory("PostStartPairing", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Unpair This endpoint deletes all paired clients.  # Error Handling  ## databaseUnavailable  This is a server side error. This should never happen. Try again later.
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">ID of this request set by the client (optional)</param>
        /// <returns>SuccessRsp</returns>
        public SuccessRsp PostUnpair(Guid? xRequestID = default(Guid?))
        {
            // This call sends the request that the endpoint description says deletes all paired
            // clients, not just the caller. Only the SuccessRsp body is returned.
            ApiResponse<SuccessRsp> localVarResponse = PostUnpairWithHttpInfo(xRequestID);
            return localVarResponse.Data;
        }

        /// <summary>
        /// Unpair This endpoint deletes all paired clients.  # Error Handling  ## databaseUnavailable  This is a server side error. This should never happen. Try again later.
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">ID of this request set by the client (optional)</param>
        /// <returns>ApiResponse of SuccessRsp</returns>
        public Communication.REST.RestApi.v0_0_9.Generated.Client.ApiResponse<SuccessRsp> PostUnpairWithHttpInfo(
            Guid? xRequestID = default(Guid?))
        {
            Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions localVarRequestOptions =
                new Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions();

            string[] _contentTypes = new string[]
            {
            };

            // to determine the Content-Type header
            string _contentType =
                Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (_contentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", _contentType);

            // to determine the Accept header
            String[] _accepts = new String[] {"application/json"};
            var localVarHttpHeaderAccept =
                Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            if (xRequestID != null)
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID",
                    Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.ParameterToString(
                        (object) xRequestID)); // header parameter
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key")))
                localVarRequestOptions.HeaderParameters.Add("x-api-key",
                    this.Configuration.GetApiKeyWithPrefix("x-api-key"));
            // authentication (ClientToken) required
            if (!String.IsNullOrEmpty(this.Configuration.AccessToken) &&
                !localVarRequestOptions.HeaderParameters.ContainsKey("Authorization"))
            {
                // Unpair sends the bearer token under the same rule as logout: only when
                // AccessToken is non-empty.
                localVarRequestOptions.HeaderParameters.Add("Authorization",
                    "Bearer " + this.Configuration.AccessToken);
            }

            // make the HTTP request
            var localVarResponse =
                this.Client.Post<SuccessRsp>("/unpair", localVarRequestOptions, this.Configuration);

            if (ExceptionFactory != null)
            {
                // The name passed is "PostUnpair" for both forms.
                Exception exception = ExceptionFactory("PostUnpair", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Unpair This endpoint deletes all paired clients.  # Error Handling  ## databaseUnavailable  This is a server side error. This should never happen. Try again later.
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">ID of this request set by the client (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of SuccessRsp</returns>
        public async System.Threading.Tasks.Task<SuccessRsp> PostUnpairAsync(Guid? xRequestID = default(Guid?),
            System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            Communication.REST.RestApi.v0_0_9.Generated.Client.ApiResponse<SuccessRsp> localVarResponse =
                await this.PostUnpairWithHttpInfoAsync(xRequestID, cancellationToken).ConfigureAwait(false);
            // Only the body is returned from the async form.
            return localVarResponse.Data;
        }

        /// <summary>
        /// Unpair This endpoint deletes all paired clients.  # Error Handling  ## databaseUnavailable  This is a server side error. This should never happen. Try again later.
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">ID of this request set by the client (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (SuccessRsp)</returns>
        public async System.Threading.Tasks.Task<Communication.REST.RestApi.v0_0_9.Generated.Client.ApiResponse<SuccessRsp>> PostUnpairWithHttpInfoAsync(
            Guid? xRequestID = default(Guid?),
            System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions localVarRequestOptions =
                new Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions();

            string[] _contentTypes = new string[]
            {
            };

            // to determine the Content-Type header
            string _contentType =
                Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (_contentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", _contentType);

            // to determine the Accept header
            String[] _accepts = new String[] {"application/json"};
            var localVarHttpHeaderAccept =
                Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            if (xRequestID != null)
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID",
                    Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.ParameterToString(
                        (object) xRequestID)); // header parameter
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key")))
                localVarRequestOptions.HeaderParameters.Add("x-api-key",
                    this.Configuration.GetApiKeyWithPrefix("x-api-key"));
            // authentication (ClientToken) required
            if (!String.IsNullOrEmpty(this.Configuration.AccessToken) &&
                !localVarRequestOptions.HeaderParameters.ContainsKey("Authorization"))
            {
                // The token is added only when it is set, and the API key header above is added
                // independently of it.
                localVarRequestOptions.HeaderParameters.Add("Authorization",
                    "Bearer " + this.Configuration.AccessToken);
            }

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.PostAsync<SuccessRsp>("/unpair",
                localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                // With a null-returning factory, a failed unpair is returned as an ordinary
                // response.
                Exception exception = ExceptionFactory("PostUnpair", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }
    }
}
