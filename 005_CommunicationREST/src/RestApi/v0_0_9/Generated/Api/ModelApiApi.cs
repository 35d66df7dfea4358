/*
 * Posts Model-API messages over HTTP: IModelApiApi declares an asynchronous post and its
 * WithHttpInfo twin, and ModelApiApi implements both on a merged configuration and an ApiClient
 * built for its base path. PostMessageAsync delegates to PostMessageWithHttpInfoAsync, which
 * builds the request options, posts them to /modelApi and lets the exception factory decide
 * whether the response becomes an exception. The constructor needs a non-null configuration, and
 * the three public properties can be replaced after it has run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Communication.REST.RestApi.v0_0_9.Generated.Client;
using Communication.REST.RestApi.v0_0_9.Generated.Model;

namespace Communication.REST.RestApi.v0_0_9.Generated.Api
{
    /// <summary>
    /// The Model-API endpoint: one serialized message is posted, one serialized message answers.
    /// </summary>
    internal interface IModelApiApi : IApiAccessor
    {
        Task<ModelApiMessage> PostMessageAsync(ModelApiMessage modelApiMessage, Guid? xRequestID = null, CancellationToken cancellationToken = default);

        Task<ApiResponse<ModelApiMessage>> PostMessageWithHttpInfoAsync(ModelApiMessage modelApiMessage, Guid? xRequestID = null, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Posts Model-API messages (POST /modelApi), authenticated like the system endpoints with the
    /// API key and the bearer token of the session.
    /// </summary>
    internal class ModelApiApi : IModelApiApi
    {
        public ModelApiApi(Client.Configuration configuration)
        {
            // A null configuration fails at once, before the global configuration is merged or any
            // client is built.
            if (configuration == null) throw new ArgumentNullException(nameof(configuration));

            // The caller's configuration is merged with GlobalConfiguration.Instance, and the
            // client is created from the base path of that merged result.
            Configuration = Client.Configuration.MergeConfigurations(GlobalConfiguration.Instance, configuration);
            AsynchronousClient = new ApiClient(Configuration.BasePath);
            ExceptionFactory = Client.Configuration.DefaultExceptionFactory;
        }

        public IAsynchronousClient AsynchronousClient { get; set; }

        public IReadableConfiguration Configuration { get; set; }

        public Client.ExceptionFactory ExceptionFactory { get; set; }

        public string GetBasePath()
        {
            return Configuration.BasePath;
        }

        public async Task<ModelApiMessage> PostMessageAsync(ModelApiMessage modelApiMessage, Guid? xRequestID = null, CancellationToken cancellationToken = default)
        {
            // Only the body of the reply is passed on; the status and headers carried by
            // ApiResponse are dropped here.
            ApiResponse<ModelApiMessage> localVarResponse = await PostMessageWithHttpInfoAsync(modelApiMessage, xRequestID, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;
        }

        public async Task<ApiResponse<ModelApiMessage>> PostMessageWithHttpInfoAsync(ModelApiMessage modelApiMessage, Guid? xRequestID = null, CancellationToken cancellationToken = default)
        {
            // A missing message throws an ApiException with code 400 before any request is built
            // or sent.
            if (modelApiMessage == null)
                throw new ApiException(400, "Missing required parameter 'modelApiMessage' when calling ModelApiApi->PostMessage");

            var localVarRequestOptions = new RequestOptions();
            localVarRequestOptions.HeaderParameters.Add("Content-Type", ClientUtils.SelectHeaderContentType(new[] { "application/json" }));
            localVarRequestOptions.HeaderParameters.Add("Accept", ClientUtils.SelectHeaderAccept(new[] { "application/json" }));
            // The X-Request-ID header is added only when an id is given.
            if (xRequestID != null) localVarRequestOptions.HeaderParameters.Add("X-Request-ID", ClientUtils.ParameterToString(xRequestID));
            localVarRequestOptions.Data = modelApiMessage;

            // The API key header and, below, the bearer token are each added only when a non-empty
            // value is configured, so an unconfigured session sends the request without them
            // instead of failing here.
            if (!String.IsNullOrEmpty(Configuration.GetApiKeyWithPrefix("x-api-key")))
            {
                localVarRequestOptions.HeaderParameters.Add("x-api-key", Configuration.GetApiKeyWithPrefix("x-api-key"));
            }
            if (!String.IsNullOrEmpty(Configuration.AccessToken))
            {
                localVarRequestOptions.HeaderParameters.Add("Authorization", "Bearer " + Configuration.AccessToken);
            }

            var localVarResponse = await AsynchronousClient.PostAsync<ModelApiMessage>("/modelApi", localVarRequestOptions, Configuration, cancellationToken).ConfigureAwait(false);
            // With no factory set, this method checks nothing about the response and returns it as
            // it is; a factory that returns null also lets the response through.
            if (ExceptionFactory != null)
            {
                Exception exception = ExceptionFactory("PostMessage", localVarResponse);
                if (exception != null) throw exception;
            }
            return localVarResponse;
        }
    }
}
