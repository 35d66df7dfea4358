using System;
using Communication.REST.RestApi.v0_0_9.Generated.Client;
using Communication.REST.RestApi.v0_0_9.Generated.Model;

namespace Communication.REST.RestApi.v0_0_9.Generated.Api
{
    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    internal class UpdateApi : IUpdateApi, IUpdateApiSync, Communication.REST.RestApi.v0_0_9.Generated.Client.IApiAccessor, IUpdateApiAsync
    {
        /// <summary>
        /// This starts as a factory that never raises, but every constructor replaces it with
        /// Configuration.DefaultExceptionFactory. The no-op default therefore only applies when the
        /// property is later set back to it.
        /// </summary>
        private ExceptionFactory _exceptionFactory = (name, response) => null;

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateApi"/> class
        /// using Configuration.Default.BasePath
        /// </summary>
        public UpdateApi() : this((string)null) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateApi"/> class
        /// using basePath parameter and global global default ExceptionFactory
        /// </summary>
        /// <param name="basePath">The base path.</param>
        public UpdateApi(string basePath)
        {
            // Settings from GlobalConfiguration.Instance are merged with a configuration that
            // carries only the base path, so a null basePath leaves the result to the merge rules.
            // The parameterless constructor relies on this to use the global base path.
            this.Configuration = Communication.REST.RestApi.v0_0_9.Generated.Client.Configuration.MergeConfigurations(
                GlobalConfiguration.Instance,
                new Configuration { BasePath = basePath }
            );

            // Both clients are built from the merged base path and not from the argument, so the
            // global default takes effect when basePath is null.
            this.Client = new ApiClient(this.Configuration.BasePath);
            // This is a separate ApiClient instance for the async methods. It is built from the
            // same base path, so both forms address the same server.
            this.AsynchronousClient = new ApiClient(this.Configuration.BasePath);
            this.ExceptionFactory = Communication.REST.RestApi.v0_0_9.Generated.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateApi"/> class
        /// using Configuration
        /// </summary>
        /// <param name="configuration">The <see cref="Communication.REST.RestApi.v0_0_9.Generated.Client.Configuration" /></param>
        public UpdateApi(Communication.REST.RestApi.v0_0_9.Generated.Client.Configuration configuration)
        {
            // This is checked before merging so that a null configuration fails here and not
            // inside MergeConfigurations.
            if (configuration == null) throw new ArgumentNullException("configuration");

            // The caller's configuration is merged over the global one instead of being used
            // directly, so global settings still apply to any fields it leaves unset.
            this.Configuration = Communication.REST.RestApi.v0_0_9.Generated.Client.Configuration.MergeConfigurations(
                GlobalConfiguration.Instance,
                configuration
            );

            this.Client = new ApiClient(this.Configuration.BasePath);
            this.AsynchronousClient = new ApiClient(this.Configuration.BasePath);

            this.ExceptionFactory = Communication.REST.RestApi.v0_0_9.Generated.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateApi"/> class
        /// using a Configuration object and client instance.
        /// </summary>
        /// <param name="client">The client interface for synchronous API access.</param>
        /// <param name="asyncClient">The client interface for asynchronous API access.</param>
        /// <param name="configuration">The configuration object.</param>
        public UpdateApi(ISynchronousClient client, IAsynchronousClient asyncClient, IReadableConfiguration configuration)
        {
            if (client == null) throw new ArgumentNullException("client");
            if (asyncClient == null) throw new ArgumentNullException("asyncClient");
            if (configuration == null) throw new ArgumentNullException("configuration");

            // Injected clients and configuration are stored as given, without merging with
            // GlobalConfiguration. Unlike the other constructors, this one does not pick up global
            // defaults, and the clients are not tied to Configuration.BasePath.
            this.Client = client;
            this.AsynchronousClient = asyncClient;
            this.Configuration = configuration;
            this.ExceptionFactory = Communication.REST.RestApi.v0_0_9.Generated.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// The client for accessing this underlying API asynchronously.
        /// </summary>
        public IAsynchronousClient AsynchronousClient { get; set; }

        /// <summary>
        /// The client for accessing this underlying API synchronously.
        /// </summary>
        public ISynchronousClient Client { get; set; }

        /// <summary>
        /// Gets the base path of the API client.
        /// </summary>
        /// <value>The base path</value>
        public String GetBasePath()
        {
            // This reports the configured base path. After the injecting constructor, or after
            // Client is reassigned, that need not be the address the clients actually use.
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
        public Communication.REST.RestApi.v0_0_9.Generated.Client.ExceptionFactory ExceptionFactory
        {
            get
            {
                // A multicast delegate would run every handler and return only the last one's
                // exception, hiding errors raised by the earlier handlers. Reading the property
                // therefore throws as soon as more than one handler is combined, and the guard
                // runs on every call that checks ExceptionFactory.
                if (_exceptionFactory != null && _exceptionFactory.GetInvocationList().Length > 1)
                {
                    throw new InvalidOperationException("Multicast delegate for ExceptionFactory is unsupported.");
                }
                return _exceptionFactory;
            }
            // The setter accepts null and combined delegates without checking them. Null switches
            // off response-to-exception mapping, so every response, including error statuses, is
            // returned to the caller as is. A combined delegate is only rejected later, when the
            // getter is read.
            set { _exceptionFactory = value; }
        }

        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">X-Request-ID (optional)</param>
        /// <returns>UpdateAvailable</returns>
        public UpdateAvailable GetAvailable(string activeVersion, string otherVersion, string terminalIP, Guid? xRequestID = default(Guid?))
        {
            // The blocking form returns only Data and drops the status and headers. Callers that
            // need the status should use GetAvailableWithHttpInfo.
            ApiResponse<UpdateAvailable > localVarResponse = GetAvailableWithHttpInfo(activeVersion, otherVersion, terminalIP, xRequestID);
            return localVarResponse.Data;
        }

        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">X-Request-ID (optional)</param>
        /// <returns>ApiResponse of UpdateAvailable</returns>
        public Communication.REST.RestApi.v0_0_9.Generated.Client.ApiResponse<Communication.REST.RestApi.v0_0_9.Generated.Model.UpdateAvailable> GetAvailableWithHttpInfo(string activeVersion, string otherVersion, string terminalIP, Guid? xRequestID = default(Guid?))
        {
            // verify the required parameter 'activeVersion' is set
            if (activeVersion == null)
                throw new Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException(400, "Missing required parameter 'activeVersion' when calling UpdateApi->GetAvailable");
            // verify the required parameter 'otherVersion' is set
            if (otherVersion == null)
                throw new Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException(400, "Missing required parameter 'otherVersion' when calling UpdateApi->GetAvailable");
            // verify the required parameter 'terminalIP' is set
            if (terminalIP == null)
                throw new Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException(400, "Missing required parameter 'terminalIP' when calling UpdateApi->GetAvailable");

            // X-Request-ID is added only when a value is given. Without it, the request goes out
            // with no correlation header at all.
            Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions localVarRequestOptions = new Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions();

            // The GET carries no body, so no content type is offered. SelectHeaderContentType then
            // may return null, and in that case no Content-Type header is added.
            string[] _contentTypes = new string[] {
                };
            string _contentType = Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (_contentType != null){ localVarRequestOptions.HeaderParameters.Add("Content-Type", _contentType); }

            // to determine the Accept header
            string[] _accepts = new string[] {
                    "application/json"
                };
            // Only JSON is offered, because the response is deserialized into UpdateAvailable.
            string _accept = Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (_accept != null){ localVarRequestOptions.HeaderParameters.Add("Accept", _accept); }

            // query parameters
            localVarRequestOptions.QueryParameters.Add(Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.ParameterToMultiMap("", "activeVersion", activeVersion));
            // All three query values are required and are checked for null above. An empty string
            // passes those checks and is still sent as an empty query value.
            localVarRequestOptions.QueryParameters.Add(Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.ParameterToMultiMap("", "otherVersion", otherVersion));
            localVarRequestOptions.QueryParameters.Add(Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.ParameterToMultiMap("", "terminalIP", terminalIP));

            // header parameters
            if (xRequestID != null){ localVarRequestOptions.HeaderParameters.Add("X-Request-ID", Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.ParameterToString(xRequestID)); }

            // make the HTTP request
            var localVarResponse = this.Client.Get<UpdateAvailable>("/available", localVarRequestOptions, this.Configuration);

            // The factory sees the raw response and decides whether it counts as a failure. If it
            // returns null, the response goes back to the caller even when its status is an error,
            // so Data may then be null or a default value.
            if (ExceptionFactory != null)
            {
                // The operation name passed here ("GetAvailable") is the name the factory puts in
                // its exception, and it is shared by the blocking and async forms.
                Exception exception = ExceptionFactory("GetAvailable", localVarResponse);
                // The exception is thrown only after the request has fully completed, so a failing
                // call has still reached the server.
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">X-Request-ID (optional)</param>
        /// <param name="cancellationToken">Token that enables callers to cancel the request.</param>
        /// <returns>Task of UpdateAvailable</returns>
        public async System.Threading.Tasks.Task<UpdateAvailable> GetAvailableAsync(string activeVersion, string otherVersion, string terminalIP, Guid? xRequestID = default(Guid?), System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // ConfigureAwait(false) keeps the continuation off the caller's synchronization
            // context, so a caller that blocks on this task from a UI context does not deadlock.
            Communication.REST.RestApi.v0_0_9.Generated.Client.ApiResponse<UpdateAvailable> localVarResponse = await GetAvailableWithHttpInfoAsync(activeVersion, otherVersion, terminalIP, xRequestID, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">X-Request-ID (optional)</param>
        /// <param name="cancellationToken">Token that enables callers to cancel the request.</param>
        /// <returns>Task of ApiResponse (UpdateAvailable)</returns>
        public async System.Threading.Tasks.Task<Communication.REST.RestApi.v0_0_9.Generated.Client.ApiResponse<Communication.REST.RestApi.v0_0_9.Generated.Model.UpdateAvailable>> GetAvailableWithHttpInfoAsync(string activeVersion, string otherVersion, string terminalIP, Guid? xRequestID = default(Guid?), System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // verify the required parameter 'activeVersion' is set
            if (activeVersion == null)
                throw new Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException(400, "Missing required parameter 'activeVersion' when calling UpdateApi->GetAvailable");
            // verify the required parameter 'otherVersion' is set
            if (otherVersion == null)
                throw new Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException(400, "Missing required parameter 'otherVersion' when calling UpdateApi->GetAvailable");
            // verify the required parameter 'terminalIP' is set
            if (terminalIP == null)
                throw new Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException(400, "Missing required parameter 'terminalIP' when calling UpdateApi->GetAvailable");

            // Each call builds fresh request options, so headers and query values never carry over
            // from one request to the next.
            Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions localVarRequestOptions = new Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions();

            string[] _contentTypes = new string[] {
                };

            // to determine the Content-Type header
            string _contentType = Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (_contentType != null){ localVarRequestOptions.HeaderParameters.Add("Content-Type", _contentType); }

            // to determine the Accept header
            string[] _accepts = new string[] {
                    "application/json"
                };
            string _accept = Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (_accept != null){ localVarRequestOptions.HeaderParameters.Add("Accept", _accept); }

            // query parameters
            localVarRequestOptions.QueryParameters.Add(Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.ParameterToMultiMap("", "activeVersion", activeVersion));
            localVarRequestOptions.QueryParameters.Add(Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.ParameterToMultiMap("", "otherVersion", otherVersion));
            localVarRequestOptions.QueryParameters.Add(Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.ParameterToMultiMap("", "terminalIP", terminalIP));

            // header parameters
            if (xRequestID != null){ localVarRequestOptions.HeaderParameters.Add("X-Request-ID", Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.ParameterToString(xRequestID)); }

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<UpdateAvailable>("/available", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            // Error mapping in the async form is the same as in the blocking form, so both forms
            // fail in the same way for the same response.
            if (ExceptionFactory != null)
            {
                Exception exception = ExceptionFactory("GetAvailable", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">X-Request-ID (optional)</param>
        /// <returns>KEMVersions</returns>
        public KEMVersions GetKEMVersion(Guid? xRequestID = default(Guid?))
        {
            // This call has no required arguments. Only the optional request ID header may be
            // added.
            ApiResponse<KEMVersions > localVarResponse = GetKEMVersionWithHttpInfo(xRequestID);
            return localVarResponse.Data;
        }

        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">X-Request-ID (optional)</param>
        /// <returns>ApiResponse of KEMVersions</returns>
        public Communication.REST.RestApi.v0_0_9.Generated.Client.ApiResponse<Communication.REST.RestApi.v0_0_9.Generated.Model.KEMVersions> GetKEMVersionWithHttpInfo(Guid? xRequestID = default(Guid?))
        {
            // No query parameters are added for /KEMVersion, so the request differs between calls
            // only by the optional X-Request-ID header.
            Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions localVarRequestOptions = new Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions();

            string[] _contentTypes = new string[] {
                };
            string _contentType = Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (_contentType != null){ localVarRequestOptions.HeaderParameters.Add("Content-Type", _contentType); }

            // to determine the Accept header
            string[] _accepts = new string[] {
                    "application/json"
                };
            string _accept = Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (_accept != null){ localVarRequestOptions.HeaderParameters.Add("Accept", _accept); }

            // header parameters
            if (xRequestID != null){ localVarRequestOptions.HeaderParameters.Add("X-Request-ID", Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.ParameterToString(xRequestID)); }

            // make the HTTP request
            var localVarResponse = this.Client.Get<KEMVersions>("/KEMVersion", localVarRequestOptions, this.Configuration);

            // When the factory returns null, the response is returned unchanged with whatever
            // status it carries.
            if (ExceptionFactory != null)
            {
                Exception exception = ExceptionFactory("GetKEMVersion", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">X-Request-ID (optional)</param>
        /// <param name="cancellationToken">Token that enables callers to cancel the request.</param>
        /// <returns>Task of KEMVersions</returns>
        public async System.Threading.Tasks.Task<KEMVersions> GetKEMVersionAsync(Guid? xRequestID = default(Guid?), System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // Cancellation is passed through to the async client. Once the request has completed,
            // the exception factory still runs and is not affected by the token.
            Communication.REST.RestApi.v0_0_9.Generated.Client.ApiResponse<KEMVersions> localVarResponse = await GetKEMVersionWithHttpInfoAsync(xRequestID, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">X-Request-ID (optional)</param>
        /// <param name="cancellationToken">Token that enables callers to cancel the request.</param>
        /// <returns>Task of ApiResponse (KEMVersions)</returns>
        public async System.Threading.Tasks.Task<Communication.REST.RestApi.v0_0_9.Generated.Client.ApiResponse<Communication.REST.RestApi.v0_0_9.Generated.Model.KEMVersions>> GetKEMVersionWithHttpInfoAsync(Guid? xRequestID = default(Guid?), System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions localVarRequestOptions = new Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions();

            string[] _contentTypes = new string[] {
                };

            // to determine the Content-Type header
            string _contentType = Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (_contentType != null){ localVarRequestOptions.HeaderParameters.Add("Content-Type", _contentType); }

            // to determine the Accept header
            string[] _accepts = new string[] {
                    "application/json"
                };
            string _accept = Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (_accept != null){ localVarRequestOptions.HeaderParameters.Add("Accept", _accept); }

            // header parameters
            if (xRequestID != null){ localVarRequestOptions.HeaderParameters.Add("X-Request-ID", Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.ParameterToString(xRequestID)); }

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<KEMVersions>("/KEMVersion", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                Exception exception = ExceptionFactory("GetKEMVersion", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">X-Request-ID (optional)</param>
        /// <returns>SuccessRsp</returns>
        public SuccessRsp PostReportTerminal(ReportTerminalState report, string terminalIP, Guid? xRequestID = default(Guid?))
        {
            // Only terminalIP is checked for null. A null report is not rejected and is passed to
            // ParameterToString as it is.
            ApiResponse<SuccessRsp > localVarResponse = PostReportTerminalWithHttpInfo(report, terminalIP, xRequestID);
            return localVarResponse.Data;
        }

        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">X-Request-ID (optional)</param>
        /// <returns>ApiResponse of SuccessRsp</returns>
        public Communication.REST.RestApi.v0_0_9.Generated.Client.ApiResponse<Communication.REST.RestApi.v0_0_9.Generated.Model.SuccessRsp> PostReportTerminalWithHttpInfo(ReportTerminalState report, string terminalIP, Guid? xRequestID = default(Guid?))
        {
            // verify the required parameter 'terminalIP' is set
            if (terminalIP == null)
                throw new Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException(400, "Missing required parameter 'terminalIP' when calling UpdateApi->PostReportTerminal");

            // The same empty content-type selection is used as for the GETs, which fits the fact
            // that this POST has no body.
            Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions localVarRequestOptions = new Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions();

            string[] _contentTypes = new string[] {
                };
            string _contentType = Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (_contentType != null){ localVarRequestOptions.HeaderParameters.Add("Content-Type", _contentType); }

            // to determine the Accept header
            string[] _accepts = new string[] {
                    "application/json"
                };
            string _accept = Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (_accept != null){ localVarRequestOptions.HeaderParameters.Add("Accept", _accept); }

            // query parameters
            localVarRequestOptions.QueryParameters.Add(Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.ParameterToMultiMap("", "terminalIP", terminalIP));

            // header parameters
            if (xRequestID != null){ localVarRequestOptions.HeaderParameters.Add("X-Request-ID", Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.ParameterToString(xRequestID)); }
            // The report object is serialized into a request header named "report", not into the
            // body, so whatever ParameterToString produces for a ReportTerminalState must be a
            // valid header value. The POST is sent with no body and, because the content-type list
            // is empty, usually with no Content-Type header.
            localVarRequestOptions.HeaderParameters.Add("report", Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.ParameterToString(report));

            // make the HTTP request
            var localVarResponse = this.Client.Post<SuccessRsp>("/reportTerminal", localVarRequestOptions, this.Configuration);

            // The factory receives "PostReportTerminal" for both the blocking and async forms.
            if (ExceptionFactory != null)
            {
                Exception exception = ExceptionFactory("PostReportTerminal", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">X-Request-ID (optional)</param>
        /// <param name="cancellationToken">Token that enables callers to cancel the request.</param>
        /// <returns>Task of SuccessRsp</returns>
        public async System.Threading.Tasks.Task<SuccessRsp> PostReportTerminalAsync(ReportTerminalState report, string terminalIP, Guid? xRequestID = default(Guid?), System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // Only Data is returned. The status and headers of the report response are available
            // through PostReportTerminalWithHttpInfoAsync.
            Communication.REST.RestApi.v0_0_9.Generated.Client.ApiResponse<SuccessRsp> localVarResponse = await PostReportTerminalWithHttpInfoAsync(report, terminalIP, xRequestID, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <exception cref="Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">X-Request-ID (optional)</param>
        /// <param name="cancellationToken">Token that enables callers to cancel the request.</param>
        /// <returns>Task of ApiResponse (SuccessRsp)</returns>
        public async System.Threading.Tasks.Task<Communication.REST.RestApi.v0_0_9.Generated.Client.ApiResponse<Communication.REST.RestApi.v0_0_9.Generated.Model.SuccessRsp>> PostReportTerminalWithHttpInfoAsync(ReportTerminalState report, string terminalIP, Guid? xRequestID = default(Guid?), System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // verify the required parameter 'terminalIP' is set
            if (terminalIP == null)
                throw new Communication.REST.RestApi.v0_0_9.Generated.Client.ApiException(400, "Missing required parameter 'terminalIP' when calling UpdateApi->PostReportTerminal");

            Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions localVarRequestOptions = new Communication.REST.RestApi.v0_0_9.Generated.Client.RequestOptions();

            string[] _contentTypes = new string[] {
                };

            // to determine the Content-Type header
            string _contentType = Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (_contentType != null){ localVarRequestOptions.HeaderParameters.Add("Content-Type", _contentType); }

            // to determine the Accept header
            string[] _accepts = new string[] {
                    "application/json"
                };
            string _accept = Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (_accept != null){ localVarRequestOptions.HeaderParameters.Add("Accept", _accept); }

            // query parameters
            localVarRequestOptions.QueryParameters.Add(Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.ParameterToMultiMap("", "terminalIP", terminalIP));

            // header parameters
            if (xRequestID != null){ localVarRequestOptions.HeaderParameters.Add("X-Request-ID", Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.ParameterToString(xRequestID)); }
            // The report travels as a header named "report" here too, so the async form must
            // serialize it the same way as the blocking form, or the two forms will send different
            // requests for the same input.
            localVarRequestOptions.HeaderParameters.Add("report", Communication.REST.RestApi.v0_0_9.Generated.Client.ClientUtils.ParameterToString(report));

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.PostAsync<SuccessRsp>("/reportTerminal", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            // This mirrors the blocking form's error handling, so a factory exception here means
            // the server has already received the report.
            if (ExceptionFactory != null)
            {
                Exception exception = ExceptionFactory("PostReportTerminal", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

    }
}
