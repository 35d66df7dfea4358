using System;
using System.Threading;
using System.Threading.Tasks;
using Communication.REST.RestApi.v0_0_9.Generated.Client;
using Communication.REST.RestApi.v0_0_9.Generated.Model;

namespace Communication.REST.RestApi.v0_0_9.Generated.Api
{
    /// <summary>
    /// Client for the device's system endpoints: /dateTime (GET and PUT), /deviceId and /versions.
    /// Each call has four forms: blocking or async, and either the payload alone or the full
    /// ApiResponse. The synchronous forms go through Client and the async forms through
    /// AsynchronousClient, so replacing one of them leaves the other path unchanged.
    /// </summary>
    internal class SystemApi : ISystemApi, ISystemApiSync, IApiAccessor, ISystemApiAsync
    {
        /// <summary>
        /// Null base path. The merge with GlobalConfiguration.Instance then decides the base path
        /// that both clients are built with.
        /// </summary>
        public SystemApi() : this((string)null)
        {
        }

        /// <summary>
        /// The starting value returns null for every response, which means no errors are raised.
        /// Every constructor replaces it with Configuration.DefaultExceptionFactory, so this value
        /// only stays if a caller sets ExceptionFactory back to it.
        /// </summary>
        private Client.ExceptionFactory _exceptionFactory = (name, response) => null;

        /// <summary>
        /// Initializes a new instance of the <see cref="SystemApi"/> class
        /// using the given base path.
        /// </summary>
        /// <param name="basePath">The base path of the API.</param>
        public SystemApi(string basePath)
        {
            // GlobalConfiguration.Instance and the given base path are merged here. The merged
            // BasePath, not the raw argument, is what the two ApiClient instances below receive.
            this.Configuration = Communication.REST.RestApi.v0_0_9.Generated.Client.Configuration.MergeConfigurations(
                GlobalConfiguration.Instance,
                new Client.Configuration { BasePath = basePath }
            );
            // Two separate ApiClient instances are built from the same merged base path, one per
            // call style. Changing Configuration later does not rebuild them, so a new BasePath
            // does not reach their constructors.
            this.Client = new ApiClient(this.Configuration.BasePath);
            this.AsynchronousClient = new ApiClient(this.Configuration.BasePath);
            this.ExceptionFactory = Communication.REST.RestApi.v0_0_9.Generated.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SystemApi"/> class
        /// using Configuration object
        /// </summary>
        /// <param name="configuration">The configuration object.</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        public SystemApi(Client.Configuration configuration)
        {
            // Fail fast here, so a null does not surface later inside the merge or when BasePath
            // is read.
            if (configuration == null) throw new ArgumentNullException("configuration");

            // The caller's configuration is merged over GlobalConfiguration.Instance. The merged
            // result is stored, not the object that was passed in, so changes made to the caller's
            // object afterwards may not show up here.
            this.Configuration = Communication.REST.RestApi.v0_0_9.Generated.Client.Configuration.MergeConfigurations(
                GlobalConfiguration.Instance,
                configuration
            );
            this.Client = new ApiClient(this.Configuration.BasePath);
            this.AsynchronousClient = new ApiClient(this.Configuration.BasePath);
            ExceptionFactory = Communication.REST.RestApi.v0_0_9.Generated.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SystemApi"/> class
        /// using a Configuration object and client instance.
        ///
        /// </summary>
        /// <param name="client">The client interface for synchronous API access.</param>
        /// <param name="asyncClient">The client interface for asynchronous API access.</param>
        /// <param name="configuration">The configuration object.</param>
        public SystemApi(ISynchronousClient client, IAsynchronousClient asyncClient, IReadableConfiguration configuration)
        {
            // In this constructor all three arguments are stored as given, and the configuration
            // is not merged with GlobalConfiguration.Instance. Every one of them is required,
            // because each request reads Configuration and uses one of the two clients.
            if (client == null) throw new ArgumentNullException("client");
            if (asyncClient == null) throw new ArgumentNullException("asyncClient");
            if (configuration == null) throw new ArgumentNullException("configuration");

            // The injected clients are used as supplied. Their base address is whatever they were
            // built with; it is not taken from configuration.BasePath here.
            this.Client = client;
            this.AsynchronousClient = asyncClient;
            this.Configuration = configuration;
            // Error mapping is reset to the default even when the clients are injected. To change
            // it, assign ExceptionFactory after construction.
            this.ExceptionFactory = Communication.REST.RestApi.v0_0_9.Generated.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Gets or sets the client for asynchronous API access.
        /// </summary>
        public IAsynchronousClient AsynchronousClient { get; set; }

        /// <summary>
        /// Gets or sets the client for synchronous API access.
        /// </summary>
        public ISynchronousClient Client { get; set; }

        /// <summary>
        /// Gets the base path of the API client.
        /// </summary>
        /// <value>The base path</value>
        public String GetBasePath()
        {
            // This reads the configuration's BasePath. It can differ from the base of the clients
            // actually sending requests, either when they were injected or when Configuration is
            // replaced after construction.
            return this.Configuration.BasePath;
        }

        /// <summary>
        /// Gets or sets the configuration object
        /// </summary>
        /// <value>An instance of the Configuration</value>
        public IReadableConfiguration Configuration { get; set; }

        /// <summary>
        /// Provides a factory method hook for the creation of exceptions.
        /// </summary>
        public Client.ExceptionFactory ExceptionFactory
        {
            // Every request method reads this getter at least once, often twice, so a multicast
            // delegate makes every call fail. That happens only after the HTTP request has already
            // been sent.
            get
            {
                // Only one exception can be thrown per response. With several subscribers, all but
                // the last return value would be silently dropped, which is why multicast is
                // rejected.
                if (_exceptionFactory != null && _exceptionFactory.GetInvocationList().Length > 1)
                {
                    throw new InvalidOperationException("Multicast delegate for ExceptionFactory is unsupported.");
                }
                return _exceptionFactory;
            }
            // Assigning null is allowed. With a null factory, failed responses are returned like
            // any other instead of being thrown.
            set { _exceptionFactory = value; }
        }

        /// <summary>
        /// Returns soft clock datetime Returns last known soft clock datetime if any or gets fresh datetime. 
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">unique HTTP request ID, for log identification and continuity. Optional, but <b>strongly recommended</b> to always use. When provided, response will have matching val in same header. (optional)</param>
        /// <returns>DateTimeDto</returns>
        public DateTimeDto GetDateTime(Guid? xRequestID = null)
        {
            // If the exception factory returns nothing for a failed response, Data may be empty.
            // Callers who need the status code should use GetDateTimeWithHttpInfo.
            ApiResponse<DateTimeDto> localVarResponse = GetDateTimeWithHttpInfo(xRequestID);
            return localVarResponse.Data;
        }

        /// <summary>
        /// Returns soft clock datetime Returns last known soft clock datetime if any or gets fresh datetime. 
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">unique HTTP request ID, for log identification and continuity. Optional, but <b>strongly recommended</b> to always use. When provided, response will have matching val in same header. (optional)</param>
        /// <returns>ApiResponse of DateTimeDto</returns>
        public ApiResponse<DateTimeDto> GetDateTimeWithHttpInfo(Guid? xRequestID = null)
        {
            // The steps that build the request run in this order: content type, accept, request
            // ID, API key, then bearer token. The bearer check looks for an existing Authorization
            // header, so anything that adds one must come before it.
            Client.RequestOptions localVarRequestOptions = new Client.RequestOptions();

            // A GET sends no body, so there is nothing to pick a Content-Type from. The header is
            // added only if SelectHeaderContentType returns a value for this empty list.
            String[] _contentTypes = new String[] {
            };

            // to determine the Content-Type header
            String localVarHttpContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            String[] _accepts = new String[] {
                "application/json"
            };


            // to determine the Accept header
            String localVarHttpHeaderAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            // A request ID is sent only when one is supplied. According to the endpoint docs, the
            // response echoes the same value in the X-Request-ID header, which can be used to
            // match request and response in logs.
            if (xRequestID != null) localVarRequestOptions.HeaderParameters.Add("X-Request-ID", ClientUtils.ParameterToString(xRequestID)); // header parameter

            // authentication (ApiKeyHeader) required
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key")))
            {
                // GetApiKeyWithPrefix is called twice, once for the check and once for the value.
                // If the configuration changes between the two calls, the header sent may not be
                // the value that was checked.
                localVarRequestOptions.HeaderParameters.Add("x-api-key", this.Configuration.GetApiKeyWithPrefix("x-api-key"));
            }
            // authentication (Bearer) required
            if (!String.IsNullOrEmpty(this.Configuration.AccessToken) && !localVarRequestOptions.HeaderParameters.ContainsKey("Authorization"))
            {
                localVarRequestOptions.HeaderParameters.Add("Authorization", "Bearer " + this.Configuration.AccessToken);
            }

            // make the HTTP request
            ApiResponse<DateTimeDto> localVarResponse = this.Client.Get<DateTimeDto>("/dateTime", localVarRequestOptions, this.Configuration);
            // The exception factory decides whether this response counts as a failure. A null
            // result means the response is returned as-is, including any non-success status.
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetDateTime", localVarResponse);
                if (_exception != null) throw _exception;
            }
            return localVarResponse;
        }

        /// <summary>
        /// Returns soft clock datetime Returns last known soft clock datetime if any or gets fresh datetime. 
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">unique HTTP request ID, for log identification and continuity. Optional, but <b>strongly recommended</b> to always use. When provided, response will have matching val in same header. (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of DateTimeDto</returns>
        public async System.Threading.Tasks.Task<DateTimeDto> GetDateTimeAsync(Guid? xRequestID = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // ConfigureAwait(false) means the continuation does not resume on the caller's
            // synchronization context.
            ApiResponse<DateTimeDto> localVarResponse = await GetDateTimeWithHttpInfoAsync(xRequestID, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// Returns soft clock datetime Returns last known soft clock datetime if any or gets fresh datetime. 
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">unique HTTP request ID, for log identification and continuity. Optional, but <b>strongly recommended</b> to always use. When provided, response will have matching val in same header. (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (DateTimeDto)</returns>
        public async System.Threading.Tasks.Task<ApiResponse<DateTimeDto>> GetDateTimeWithHttpInfoAsync(Guid? xRequestID = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // This builds the same headers as GetDateTimeWithHttpInfo. Keep the two in step when
            // changing either one.
            Client.RequestOptions localVarRequestOptions = new Client.RequestOptions();

            String[] _contentTypes = new String[] {
            };

            // to determine the Content-Type header
            String localVarHttpContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            String[] _accepts = new String[] {
                "application/json"
            };


            // to determine the Accept header
            String localVarHttpHeaderAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            if (xRequestID != null) localVarRequestOptions.HeaderParameters.Add("X-Request-ID", ClientUtils.ParameterToString(xRequestID)); // header parameter

            // authentication (ApiKeyHeader) required
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key")))
            {
                localVarRequestOptions.HeaderParameters.Add("x-api-key", this.Configuration.GetApiKeyWithPrefix("x-api-key"));
            }
            // authentication (Bearer) required
            if (!String.IsNullOrEmpty(this.Configuration.AccessToken) && !localVarRequestOptions.HeaderParameters.ContainsKey("Authorization"))
            {
                localVarRequestOptions.HeaderParameters.Add("Authorization", "Bearer " + this.Configuration.AccessToken);
            }

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<DateTimeDto>("/dateTime", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            // The factory is given the operation name "GetDateTime", the same name the synchronous
            // form uses, so both are reported identically.
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetDateTime", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }
        /// <summary>
        /// Returns Device ID 
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">unique HTTP request ID, for log identification and continuity. Optional, but <b>strongly recommended</b> to always use. When provided, response will have matching val in same header. (optional)</param>
        /// <returns>DeviceId</returns>
        public DeviceId GetDeviceId(Guid? xRequestID = null)
        {
            // Data is whatever the client deserialized. Check ApiResponse through
            // GetDeviceIdWithHttpInfo when the status matters.
            ApiResponse<DeviceId> localVarResponse = GetDeviceIdWithHttpInfo(xRequestID);
            return localVarResponse.Data;
        }

        /// <summary>
        /// Returns Device ID 
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">unique HTTP request ID, for log identification and continuity. Optional, but <b>strongly recommended</b> to always use. When provided, response will have matching val in same header. (optional)</param>
        /// <returns>ApiResponse of DeviceId</returns>
        public ApiResponse<DeviceId> GetDeviceIdWithHttpInfo(Guid? xRequestID = null)
        {
            // /deviceId sends only the x-api-key header for authentication; no bearer token is
            // added, even when AccessToken is set.
            Client.RequestOptions localVarRequestOptions = new Client.RequestOptions();

            String[] _contentTypes = new String[] {
            };

            // to determine the Content-Type header
            String localVarHttpContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            String[] _accepts = new String[] {
                "application/json"
            };


            // to determine the Accept header
            String localVarHttpHeaderAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            if (xRequestID != null) localVarRequestOptions.HeaderParameters.Add("X-Request-ID", ClientUtils.ParameterToString(xRequestID)); // header parameter

            // authentication (ApiKeyHeader) required
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key")))
            {
                // An x-api-key header is added only when the prefixed key is non-empty. Otherwise
                // the request goes out without any authentication header.
                localVarRequestOptions.HeaderParameters.Add("x-api-key", this.Configuration.GetApiKeyWithPrefix("x-api-key"));
            }
            // make the HTTP request
            ApiResponse<DeviceId> localVarResponse = this.Client.Get<DeviceId>("/deviceId", localVarRequestOptions, this.Configuration);
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetDeviceId", localVarResponse);
                if (_exception != null) throw _exception;
            }
            return localVarResponse;
        }

        /// <summary>
        /// Returns Device ID 
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">unique HTTP request ID, for log identification and continuity. Optional, but <b>strongly recommended</b> to always use. When provided, response will have matching val in same header. (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of DeviceId</returns>
        public async System.Threading.Tasks.Task<DeviceId> GetDeviceIdAsync(Guid? xRequestID = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Same behaviour as GetDeviceId, but the request can be cancelled through
            // cancellationToken.
            ApiResponse<DeviceId> localVarResponse = await GetDeviceIdWithHttpInfoAsync(xRequestID, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// Returns Device ID 
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">unique HTTP request ID, for log identification and continuity. Optional, but <b>strongly recommended</b> to always use. When provided, response will have matching val in same header. (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (DeviceId)</returns>
        public async System.Threading.Tasks.Task<ApiResponse<DeviceId>> GetDeviceIdWithHttpInfoAsync(Guid? xRequestID = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Same header set as GetDeviceIdWithHttpInfo: API key only, no bearer token.
            Client.RequestOptions localVarRequestOptions = new Client.RequestOptions();

            String[] _contentTypes = new String[] {
            };

            // to determine the Content-Type header
            String localVarHttpContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            String[] _accepts = new String[] {
                "application/json"
            };


            // to determine the Accept header
            String localVarHttpHeaderAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            if (xRequestID != null) localVarRequestOptions.HeaderParameters.Add("X-Request-ID", ClientUtils.ParameterToString(xRequestID)); // header parameter

            // authentication (ApiKeyHeader) required
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key")))
            {
                localVarRequestOptions.HeaderParameters.Add("x-api-key", this.Configuration.GetApiKeyWithPrefix("x-api-key"));
            }
            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<DeviceId>("/deviceId", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetDeviceId", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// Returns supported models with versions 
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">unique HTTP request ID, for log identification and continuity. Optional, but <b>strongly recommended</b> to always use. When provided, response will have matching val in same header. (optional)</param>
        /// <returns>ModelVersion</returns>
        public ModelVersion GetVersions(Guid? xRequestID = null)
        {
            // Data can be empty if the factory lets a failed response through.
            ApiResponse<ModelVersion> localVarResponse = GetVersionsWithHttpInfo(xRequestID);
            return localVarResponse.Data;
        }

        /// <summary>
        /// Returns supported models with versions 
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">unique HTTP request ID, for log identification and continuity. Optional, but <b>strongly recommended</b> to always use. When provided, response will have matching val in same header. (optional)</param>
        /// <returns>ApiResponse of ModelVersion</returns>
        public ApiResponse<ModelVersion> GetVersionsWithHttpInfo(Guid? xRequestID = null)
        {
            // /versions adds neither an API key nor a bearer token. The only headers are Accept
            // and, when supplied, X-Request-ID.
            Client.RequestOptions localVarRequestOptions = new Client.RequestOptions();

            String[] _contentTypes = new String[] {
            };

            // to determine the Content-Type header
            String localVarHttpContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            String[] _accepts = new String[] {
                "application/json"
            };


            // to determine the Accept header
            String localVarHttpHeaderAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            // X-Request-ID is the only optional header on this call. Authentication is never
            // attached, whatever the Configuration holds.
            if (xRequestID != null) localVarRequestOptions.HeaderParameters.Add("X-Request-ID", ClientUtils.ParameterToString(xRequestID)); // header parameter

            // make the HTTP request
            ApiResponse<ModelVersion> localVarResponse = this.Client.Get<ModelVersion>("/versions", localVarRequestOptions, this.Configuration);
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetVersions", localVarResponse);
                if (_exception != null) throw _exception;
            }
            return localVarResponse;
        }

        /// <summary>
        /// Returns supported models with versions 
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">unique HTTP request ID, for log identification and continuity. Optional, but <b>strongly recommended</b> to always use. When provided, response will have matching val in same header. (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ModelVersion</returns>
        public async System.Threading.Tasks.Task<ModelVersion> GetVersionsAsync(Guid? xRequestID = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Same behaviour as GetVersions, but the request can be cancelled through
            // cancellationToken.
            ApiResponse<ModelVersion> localVarResponse = await GetVersionsWithHttpInfoAsync(xRequestID, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// Returns supported models with versions 
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">unique HTTP request ID, for log identification and continuity. Optional, but <b>strongly recommended</b> to always use. When provided, response will have matching val in same header. (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (ModelVersion)</returns>
        public async System.Threading.Tasks.Task<ApiResponse<ModelVersion>> GetVersionsWithHttpInfoAsync(Guid? xRequestID = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Same headers as the synchronous /versions call: no authentication headers are
            // attached.
            Client.RequestOptions localVarRequestOptions = new Client.RequestOptions();

            String[] _contentTypes = new String[] {
            };

            // to determine the Content-Type header
            String localVarHttpContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            String[] _accepts = new String[] {
                "application/json"
            };


            // to determine the Accept header
            String localVarHttpHeaderAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            if (xRequestID != null) localVarRequestOptions.HeaderParameters.Add("X-Request-ID", ClientUtils.ParameterToString(xRequestID)); // header parameter

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<ModelVersion>("/versions", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetVersions", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }
        /// <summary>
        /// Sets actual date and time Set the current date and time of the device. 
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="dateTimeDto"></param>
        /// <param name="xRequestID">unique HTTP request ID, for log identification and continuity. Optional, but <b>strongly recommended</b> to always use. When provided, response will have matching val in same header. (optional)</param>
        /// <returns>SuccessRsp</returns>
        public SuccessRsp PutDateTime(DateTimeDto dateTimeDto, Guid? xRequestID = null)
        {
            // A null dateTimeDto throws ApiException with status 400 before any request is sent.
            ApiResponse<SuccessRsp> localVarResponse = PutDateTimeWithHttpInfo(dateTimeDto, xRequestID);
            return localVarResponse.Data;
        }

        /// <summary>
        /// Sets actual date and time Set the current date and time of the device. 
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="dateTimeDto"></param>
        /// <param name="xRequestID">unique HTTP request ID, for log identification and continuity. Optional, but <b>strongly recommended</b> to always use. When provided, response will have matching val in same header. (optional)</param>
        /// <returns>ApiResponse of SuccessRsp</returns>
        public ApiResponse<SuccessRsp> PutDateTimeWithHttpInfo(DateTimeDto dateTimeDto, Guid? xRequestID = null)
        {
            // verify the required parameter 'dateTimeDto' is set
            if (dateTimeDto == null)
                throw new ApiException(400, "Missing required parameter 'dateTimeDto' when calling SystemApi->PutDateTime");

            // The null check runs before anything else, so no request is sent and no header is
            // built for a missing body.
            Client.RequestOptions localVarRequestOptions = new Client.RequestOptions();

            // This is the only call that sends a body, so it is the only one that declares a JSON
            // Content-Type.
            String[] _contentTypes = new String[] {
                "application/json"
            };

            // to determine the Content-Type header
            String localVarHttpContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            String[] _accepts = new String[] {
                "application/json"
            };


            // to determine the Accept header
            String localVarHttpHeaderAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            if (xRequestID != null) localVarRequestOptions.HeaderParameters.Add("X-Request-ID", ClientUtils.ParameterToString(xRequestID)); // header parameter
            // The DTO is attached as the request body. How it is serialized is left to the client.
            localVarRequestOptions.Data = dateTimeDto;

            // authentication (ApiKeyHeader) required
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key")))
            {
                localVarRequestOptions.HeaderParameters.Add("x-api-key", this.Configuration.GetApiKeyWithPrefix("x-api-key"));
            }
            // authentication (Bearer) required
            if (!String.IsNullOrEmpty(this.Configuration.AccessToken) && !localVarRequestOptions.HeaderParameters.ContainsKey("Authorization"))
            {
                localVarRequestOptions.HeaderParameters.Add("Authorization", "Bearer " + this.Configuration.AccessToken);
            }

            // make the HTTP request
            ApiResponse<SuccessRsp> localVarResponse = this.Client.Put<SuccessRsp>("/dateTime", localVarRequestOptions, this.Configuration);
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("PutDateTime", localVarResponse);
                if (_exception != null) throw _exception;
            }
            return localVarResponse;
        }

        /// <summary>
        /// Sets actual date and time Set the current date and time of the device. 
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="dateTimeDto"></param>
        /// <param name="xRequestID">unique HTTP request ID, for log identification and continuity. Optional, but <b>strongly recommended</b> to always use. When provided, response will have matching val in same header. (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of SuccessRsp</returns>
        public async System.Threading.Tasks.Task<SuccessRsp> PutDateTimeAsync(DateTimeDto dateTimeDto, Guid? xRequestID = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Same behaviour as PutDateTime, including throwing for a null body before any request
            // is sent.
            ApiResponse<SuccessRsp> localVarResponse = await PutDateTimeWithHttpInfoAsync(dateTimeDto, xRequestID, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// Sets actual date and time Set the current date and time of the device. 
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="dateTimeDto"></param>
        /// <param name="xRequestID">unique HTTP request ID, for log identification and continuity. Optional, but <b>strongly recommended</b> to always use. When provided, response will have matching val in same header. (optional)</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (SuccessRsp)</returns>
        public async System.Threading.Tasks.Task<ApiResponse<SuccessRsp>> PutDateTimeWithHttpInfoAsync(DateTimeDto dateTimeDto, Guid? xRequestID = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // verify the required parameter 'dateTimeDto' is set
            if (dateTimeDto == null)
                throw new ApiException(400, "Missing required parameter 'dateTimeDto' when calling SystemApi->PutDateTime");

            // Same header and body steps as PutDateTimeWithHttpInfo, in the same order.
            Client.RequestOptions localVarRequestOptions = new Client.RequestOptions();

            String[] _contentTypes = new String[] {
                "application/json"
            };

            // to determine the Content-Type header
            String localVarHttpContentType = ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarHttpContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            String[] _accepts = new String[] {
                "application/json"
            };


            // to determine the Accept header
            String localVarHttpHeaderAccept = ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            if (xRequestID != null) localVarRequestOptions.HeaderParameters.Add("X-Request-ID", ClientUtils.ParameterToString(xRequestID)); // header parameter
            // Assigned before the authentication headers are added. The order makes no difference
            // here, because the body and the headers are stored separately in
            // localVarRequestOptions.
            localVarRequestOptions.Data = dateTimeDto;

            // authentication (ApiKeyHeader) required
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key")))
            {
                localVarRequestOptions.HeaderParameters.Add("x-api-key", this.Configuration.GetApiKeyWithPrefix("x-api-key"));
            }
            // authentication (Bearer) required
            if (!String.IsNullOrEmpty(this.Configuration.AccessToken) && !localVarRequestOptions.HeaderParameters.ContainsKey("Authorization"))
            {
                localVarRequestOptions.HeaderParameters.Add("Authorization", "Bearer " + this.Configuration.AccessToken);
            }

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.PutAsync<SuccessRsp>("/dateTime", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            // The factory is given the operation name "PutDateTime", the same name the synchronous
            // form uses.
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("PutDateTime", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

    }
}
