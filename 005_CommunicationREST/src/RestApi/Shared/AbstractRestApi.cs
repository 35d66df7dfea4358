/*
 * Provides the shared base for REST API implementations. A subclass routes its work through
 * ExecuteRequest, which runs the request function and turns any thrown exception into a typed
 * error response via GetErrorResponse. It then reports the resulting status code to the shared
 * Context. Subclasses supply the version, the feature checks, the configuration handling and a
 * mapping for exceptions this class does not recognise, and they override the ProcessRequest
 * methods they support. UpdateConfiguration sets the settings that requests read, and
 * EnterShutdownPhase switches off status reporting.
 */
using System;
using System.Data;
using System.Text;
using Communication.Common.Api;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Forcing;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Internal;
using Communication.Common.Api.Requests.Lang;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Api.Requests.Reset;
using Communication.Common.Api.Requests.System;
using Communication.Common.Api.Requests.Values;
using Communication.REST.Exceptions;
using Communication.REST.RestApi.Shared.Requests;
using Communication.REST.State;
using Communication.REST.State.States;
using Communicator.Response;
using log4net;
using Logging;
using ResponseState = Communication.Common.Api.Requests.ResponseState;

namespace Communication.REST.RestApi.Shared
{
    /// <summary>
    /// Each ProcessRequest here is a virtual fallback. A subclass that overrides one can wrap its
    /// work in ExecuteRequest to get error conversion and status reporting.
    /// </summary>
    internal abstract class AbstractRestApi : IRestApi
    {
        /// <summary>
        /// Shared context that receives reported status codes and posted events. The constructor
        /// rejects null, so every member can use it without checks.
        /// </summary>
        protected readonly Context Context;

        protected readonly ILog Logger = Logging.Logger.Default();
        /// <summary>
        /// Set by EnterShutdownPhase, and nothing in this class clears it. From then on
        /// ExecuteRequest skips the timeout warning, the unauthorized handling and all status
        /// reporting.
        /// </summary>
        protected bool IsShuttingDown;

        protected AbstractRestApi(Context context)
        {
            this.Context = context ?? throw new ArgumentNullException(nameof(context));
        }

        /// <summary>
        /// Runs requestFunction on request and returns a TResponse rather than letting exceptions
        /// from requestFunction escape. The status code of whichever response is produced is then
        /// handled in the finally block. For example, a function that throws
        /// OperationCanceledException yields a Cancelled response from GetErrorResponse, and
        /// Cancelled is reported to Context.
        /// </summary>
        protected TResponse ExecuteRequest<TRequest, TResponse>(Func<TRequest, TResponse> requestFunction,
                                                                in TRequest request)
            where TRequest : AbstractRequest
            where TResponse : AbstractResponse
        {
            if (requestFunction == null)
            {
                throw new ArgumentNullException(nameof(requestFunction), "Cannot execute a null function!");
            }

            if (request == null)
            {
                throw new ArgumentNullException(nameof(request), "Passed request was null!");
            }

            // Starts as Unknown so the finally block still has a value if GetErrorResponse itself
            // throws. In that case Unknown is what gets reported.
            var responseStatusCode = ResponseState.StatusCode.UnknownError;
            try
            {
                var response = requestFunction(request);
                responseStatusCode = response.StatusCode;
                return response;
            }
            catch (Exception ex)
            {
                // Every exception type is converted here, cancellation included. The request
                // object picks the concrete response class through CreateResponse.
                var response = GetErrorResponse<TResponse>(request, ex);
                responseStatusCode = response.StatusCode;
                return response;
            }
            finally
            {
                // Reporting is on by default. Only shutdown, or a false result from posting the
                // auth-error event, turns it off. A timeout only adds a warning and is still
                // reported.
                var reportStatusCode = true;
                if (IsShuttingDown)
                {
                    // When in shutdown phase, pass no status code report to allow shutdown to happen
                    reportStatusCode = false;
                }
                else if (responseStatusCode == ResponseState.StatusCode.Timeout)
                {
                    // ApiConfiguration is null until UpdateConfiguration has run, and then the
                    // seconds value prints empty. With a 30 s timeout the text reads "Timeout
                    // (30.0 seconds)".
                    Logger.Warn($"[{nameof(AbstractRestApi)}.{nameof(ExecuteRequest)}]"
                              + $" Timeout ({ApiConfiguration?.Timeout.TotalSeconds:N1} seconds)");
                }
                else if (responseStatusCode == ResponseState.StatusCode.Unauthorized)
                {
                    Logger.Warn($"[{nameof(AbstractRestApi)}.{nameof(ExecuteRequest)}]"
                              + " Unauthorized response code.");
                    // The unauthorized code is reported afterwards only if Context.PostEvent
                    // returns true for RestApiAuthError.
                    reportStatusCode = Context.PostEvent(Event.RestApiAuthError);
                }

                if (reportStatusCode)
                {
                    Context.ReportResponseStatusCode(responseStatusCode);
                }
            }
        }

        /// <summary>
        /// Holds the last configuration passed to UpdateConfiguration. It is null until the first
        /// call and is only ever replaced by this class, never cleared.
        /// </summary>
        public ApiConfiguration ApiConfiguration { get; private set; }

        /// <summary>
        /// Stores the configuration before calling UpdateConfigurationInternal, so the subclass
        /// hook already sees the new value through ApiConfiguration. A null argument throws before
        /// anything changes, which keeps the previous configuration.
        /// </summary>
        public void UpdateConfiguration(ApiConfiguration configuration)
        {
            Logger.Debug($"[{nameof(AbstractRestApi)}.{nameof(UpdateConfiguration)}]");
            ApiConfiguration = configuration ?? throw new ArgumentNullException(nameof(configuration),
                                                                                "A null configuration is not allowed!");
            UpdateConfigurationInternal(configuration);
        }

        /// <summary>
        /// Subclass hook for exceptions that GetErrorResponse's fixed cases do not match. Returning
        /// true supplies the status code and optional extra log text. Returning false makes the
        /// error logged with its stack trace as Unknown. This is the only way an exception can
        /// become Timeout.
        /// </summary>
        protected abstract bool TryHandleApiException(Exception ex,
                                                      out ResponseState.StatusCode errorCode,
                                                      out string logMessage);

        /// <summary>
        /// Called by UpdateConfiguration after ApiConfiguration has been set, with the same
        /// non-null instance.
        /// </summary>
        protected abstract void UpdateConfigurationInternal(ApiConfiguration configuration);

        /// <summary>
        /// GetErrorResponse formats this with three components, so it needs at least major, minor
        /// and build defined, or ToString(3) throws.
        /// </summary>
        public abstract Version Version { get; }

        public abstract bool IsFeatureSupported(IBoilerApi.ApiFeature feature);

        /// <summary>
        /// This is the default for every request below. It logs an error and returns an Unsupported
        /// response directly, without ExecuteRequest, so Context receives no status report.
        /// Subclasses override the requests they implement.
        /// </summary>
        public virtual GetSystemVersionsResponse ProcessRequest(GetSystemVersionsRequest request)
        {
            Logger.Error($"[{nameof(AbstractRestApi)}.{nameof(GetSystemVersionsRequest)}]"
                       + " Attempted to call not supported request.");
            return new GetSystemVersionsResponse(ResponseState.StatusCode.NotSupported);
        }

        public virtual GetDeviceIdResponse ProcessRequest(GetDeviceIdRequest request)
        {
            Logger.Error($"[{nameof(AbstractRestApi)}.{nameof(GetDeviceIdRequest)}]"
                       + " Attempted to call not supported request.");
            return new GetDeviceIdResponse(ResponseState.StatusCode.NotSupported);
        }

        public virtual PairDeviceResponse ProcessRequest(PairDeviceRequest request)
        {
            Logger.Error($"[{nameof(AbstractRestApi)}.{nameof(PairDeviceRequest)}]"
                       + " Attempted to call not supported request.");
            return new PairDeviceResponse(ResponseState.StatusCode.NotSupported);
        }

        public virtual RestClientLoginResponse ProcessRequest(RestClientLoginRequest request)
        {
            Logger.Error($"[{nameof(AbstractRestApi)}.{nameof(RestClientLoginRequest)}]"
                       + " Attempted to call not supported request.");
            return new RestClientLoginResponse(ResponseState.StatusCode.NotSupported);
        }

        public virtual RestClientLogoutResponse ProcessRequest(RestClientLogoutRequest request)
        {
            Logger.Error($"[{nameof(AbstractRestApi)}.{nameof(RestClientLogoutRequest)}]"
                       + " Attempted to call not supported request.");
            return new RestClientLogoutResponse(ResponseState.StatusCode.NotSupported);
        }

        public virtual GetUiStructureResponse ProcessRequest(GetUiStructureRequest request)
        {
            Logger.Error($"[{nameof(AbstractRestApi)}.{nameof(GetUiStructureResponse)}]"
                         + " Attempted to call not supported request.");
            return new GetUiStructureResponse(ResponseState.StatusCode.NotSupported);
        }

        /// <summary>
        /// Explicit interface member, reachable only through an IRestApi reference. After it runs,
        /// ExecuteRequest stops reporting status codes and auth errors.
        /// </summary>
        void IRestApi.EnterShutdownPhase()
        {
            IsShuttingDown = true;
        }

        /// <summary>
        /// Builds a multi-line log message, maps the exception to a status code, logs at a level
        /// chosen from that code, then asks the request to create the matching response. For
        /// example, a NotSupportedException from a GetDeviceIdRequest gives a message listing the
        /// API version, "GetDeviceIdRequest" and ErrorCode Unsupported. It is logged as an error
        /// with stack trace, and a GetDeviceIdResponse carrying Unsupported is returned.
        /// </summary>
        private TResponse GetErrorResponse<TResponse>(AbstractRequest request, Exception ex)
            where TResponse : AbstractResponse
        {
            string versionString = Version.ToString(3);
            string requestType = request.GetType().Name;

            var sb = new StringBuilder();
            sb.AppendLine("[AbstractRestApi.GetErrorResponse] Request of" + $" type '{requestType}' caused an error.");
            sb.Append("API version: ");
            sb.AppendLine(versionString);
            sb.Append("Request type: ");
            sb.AppendLine(requestType);
            sb.Append("ErrorCode: ");

            // Cancellation and exceptions the subclass handles are logged without the stack trace.
            var logStacktrace = false;
            ResponseState.StatusCode statusCode;
            // Case order matters for derived types. TaskCanceledException derives from
            // OperationCanceledException and so also maps to Cancelled. The NotSupportedException
            // thrown by AbstractInternalRequest.Process lands in the Unsupported case.
            switch (ex)
            {
                case OperationCanceledException _:
                    statusCode = ResponseState.StatusCode.Cancelled;
                    sb.AppendLine(statusCode.ToString());
                    break;

                case NotSupportedException _:
                    logStacktrace = true;
                    statusCode = ResponseState.StatusCode.NotSupported;
                    sb.AppendLine(statusCode.ToString());
                    break;

                case ModelApiProtocolException _:
                    logStacktrace = true;
                    statusCode = ResponseState.StatusCode.UnknownError;
                    sb.AppendLine(statusCode.ToString());
                    break;

                default:
                    // The subclass decides the code. Its extra text is appended after the
                    // ErrorCode line with no trailing newline.
                    if (TryHandleApiException(ex, out statusCode, out string additionalInfo))
                    {
                        sb.AppendLine(statusCode.ToString());
                        if (!string.IsNullOrEmpty(additionalInfo))
                        {
                            sb.Append("Additional info: ");
                            sb.Append(additionalInfo);
                        }
                    } else {
                        // Exceptions nobody recognises become Unknown and are logged with their
                        // stack trace.
                        logStacktrace = true;
                        statusCode = ResponseState.StatusCode.UnknownError;
                        sb.AppendLine(statusCode.ToString());
                    }

                    break;
            }

            // Timeout and Cancelled go to Warn, and every other code goes to Error. The exception
            // is attached to the log entry whenever logStacktrace is set.
            if (statusCode == ResponseState.StatusCode.Timeout || statusCode == ResponseState.StatusCode.Cancelled)
            {
                if (logStacktrace)
                {
                    Logger.Warn(sb.ToString(), ex);
                }
                else
                {
                    Logger.Warn(sb.ToString());
                }
                
            } else if (logStacktrace)
            {
                Logger.Error(sb.ToString(), ex);
            }
            else
            {
                Logger.Error(sb.ToString());
            }

            // Each request type creates its own response class. This match therefore fails only
            // when CreateResponse returns a type other than the one the caller expects.
            IResponse response = request.CreateResponse(statusCode);
            if (response is TResponse result)
            {
                return result;
            }

            string errorMsg = $"[AbstractRestApi.GetErrorResponse] Created error response did not match the expected"
                              + " type!\nExpected: " + $"{typeof(TResponse).Name}\nActual:   {response?.GetType().Name}";
            // The thrown ConstraintException leaves ExecuteRequest, whose finally block then
            // reports Unknown.
            Logger.Fatal(errorMsg);
            throw new ConstraintException(errorMsg);
        }

        /// <summary>
        /// Same Unsupported fallback as above, applied to the shared request set. These methods do
        /// not throw and leave Context untouched.
        /// </summary>
        public virtual PongResponse ProcessRequest(PingRequest request)
        {
            Logger.Error($"[{nameof(AbstractRestApi)}.{nameof(PingRequest)}]"
                       + " Attempted to call not supported request.");
            return new PongResponse(ResponseState.StatusCode.NotSupported);
        }

        public virtual LoginResponse ProcessRequest(LoginRequest request)
        {
            Logger.Error($"[{nameof(AbstractRestApi)}.{nameof(LoginRequest)}]"
                       + " Attempted to call not supported request.");
            return new LoginResponse(ResponseState.StatusCode.NotSupported);
        }

        public virtual LogoutResponse ProcessRequest(LogoutRequest request)
        {
            Logger.Error($"[{nameof(AbstractRestApi)}.{nameof(LogoutRequest)}]"
                       + " Attempted to call not supported request.");
            return new LogoutResponse(ResponseState.StatusCode.NotSupported);
        }

        public virtual GetComponentsResponse ProcessRequest(GetComponentsRequest request)
        {
            Logger.Error($"[{nameof(AbstractRestApi)}.{nameof(GetComponentsRequest)}]"
                      + " Attempted to call not supported request. Consider using the GetUiStructureRequest instead!");
            return new GetComponentsResponse(ResponseState.StatusCode.NotSupported);
        }

        public virtual GetValuesResponse ProcessRequest(GetValuesRequest request)
        {
            Logger.Error($"[{nameof(AbstractRestApi)}.{nameof(GetValuesRequest)}]"
                       + " Attempted to call not supported request.");
            return new GetValuesResponse(ResponseState.StatusCode.NotSupported);
        }

        public virtual SetValueResponse ProcessRequest(SetValueRequest request)
        {
            Logger.Error($"[{nameof(AbstractRestApi)}.{nameof(SetValueRequest)}]"
                       + " Attempted to call not supported request.");
            return new SetValueResponse(ResponseState.StatusCode.NotSupported);
        }

        public virtual ForceValueResponse ProcessRequest(ForceValueRequest request)
        {
            Logger.Error($"[{nameof(AbstractRestApi)}.{nameof(ForceValueRequest)}]"
                       + " Attempted to call not supported request.");
            return new ForceValueResponse(ResponseState.StatusCode.NotSupported);
        }

        public virtual EnableForcingResponse ProcessRequest(EnableForcingRequest request)
        {
            Logger.Error($"[{nameof(AbstractRestApi)}.{nameof(EnableForcingRequest)}]"
                       + " Attempted to call not supported request.");
            return new EnableForcingResponse(ResponseState.StatusCode.NotSupported);
        }

        public virtual GetLanguageFileResponse ProcessRequest(GetLanguageFileRequest request)
        {
            Logger.Error($"[{nameof(AbstractRestApi)}.{nameof(GetLanguageFileRequest)}]"
                       + " Attempted to call not supported request.");
            return new GetLanguageFileResponse(ResponseState.StatusCode.NotSupported);
        }

        public virtual GetVersionsResponse ProcessRequest(GetVersionsRequest request)
        {
            Logger.Error($"[{nameof(AbstractRestApi)}.{nameof(GetVersionsRequest)}]"
                       + " Attempted to call not supported request.");
            return new GetVersionsResponse(ResponseState.StatusCode.NotSupported);
        }

        public virtual GetCustomerInfoResponse ProcessRequest(GetCustomerInfoRequest request)
        {
            Logger.Error($"[{nameof(AbstractRestApi)}.{nameof(GetCustomerInfoRequest)}]"
                       + " Attempted to call not supported request.");
            return new GetCustomerInfoResponse(ResponseState.StatusCode.NotSupported);
        }

        public virtual SetCustomerInfoResponse ProcessRequest(SetCustomerInfoRequest request)
        {
            Logger.Error($"[{nameof(AbstractRestApi)}.{nameof(SetCustomerInfoRequest)}]"
                       + " Attempted to call not supported request.");
            return new SetCustomerInfoResponse(ResponseState.StatusCode.NotSupported);
        }

        public virtual GetErrorLogsResponse ProcessRequest(GetErrorLogsRequest request)
        {
            Logger.Error($"[{nameof(AbstractRestApi)}.{nameof(GetErrorLogsRequest)}]"
                       + " Attempted to call not supported request.");
            return new GetErrorLogsResponse(ResponseState.StatusCode.NotSupported);
        }

        public virtual AcknowledgeErrorResponse ProcessRequest(AcknowledgeErrorRequest request)
        {
            Logger.Error($"[{nameof(AbstractRestApi)}.{nameof(AcknowledgeErrorRequest)}]"
                       + " Attempted to call not supported request.");
            return new AcknowledgeErrorResponse(ResponseState.StatusCode.NotSupported);
        }

        public virtual GetSystemDateTimeResponse ProcessRequest(GetSystemDateTimeRequest request)
        {
            Logger.Error($"[{nameof(AbstractRestApi)}.{nameof(GetSystemDateTimeRequest)}]"
                       + " Attempted to call not supported request.");
            return new GetSystemDateTimeResponse(ResponseState.StatusCode.NotSupported);
        }

        public virtual SetSystemDateTimeResponse ProcessRequest(SetSystemDateTimeRequest request)
        {
            Logger.Error($"[{nameof(AbstractRestApi)}.{nameof(SetSystemDateTimeRequest)}]"
                       + " Attempted to call not supported request.");
            return new SetSystemDateTimeResponse(ResponseState.StatusCode.NotSupported);
        }

        public virtual ResetResponse ProcessRequest(ResetRequest request)
        {
            Logger.Error($"[{nameof(AbstractRestApi)}.{nameof(ResetRequest)}]"
                       + " Attempted to call not supported request.");
            return new ResetResponse(ResponseState.StatusCode.NotSupported);
        }

        public virtual SetBoilerLanguageResponse ProcessRequest(SetBoilerLanguageRequest request)
        {
            Logger.Error($"[{nameof(AbstractRestApi)}.{nameof(SetBoilerLanguageRequest)}]"
                       + " Attempted to call not supported request.");
            return new SetBoilerLanguageResponse(ResponseState.StatusCode.NotSupported);
        }

        public virtual RemoteControlResponse ProcessRequest(RemoteControlRequest request)
        {
            Logger.Error($"[{nameof(AbstractRestApi)}.{nameof(RemoteControlRequest)}]"
                       + " Attempted to call not supported request.");
            return new RemoteControlResponse(ResponseState.StatusCode.NotSupported);
        }

        public virtual TriggerFunctionResponse ProcessRequest(TriggerFunctionRequest request)
        {
            Logger.Error($"[{nameof(AbstractRestApi)}.{nameof(TriggerFunctionRequest)}]"
                       + " Attempted to call not supported request.");
            return new TriggerFunctionResponse(ResponseState.StatusCode.NotSupported);
        }

        public virtual SetBoilerReleaseCodeResponse ProcessRequest(SetBoilerReleaseCodeRequest request)
        {
            Logger.Error($"[{nameof(AbstractRestApi)}.{nameof(SetBoilerReleaseCodeRequest)}]"
                       + " Attempted to call not supported request.");
            return new SetBoilerReleaseCodeResponse(ResponseState.StatusCode.NotSupported);
        }

        /// <summary>
        /// These two log at Warn rather than Error but otherwise behave like the other fallbacks.
        /// </summary>
        public virtual GetSystemConfigurationResponse ProcessRequest(GetSystemConfigurationRequest request)
        {
            Logger.Warn($"[{nameof(AbstractRestApi)}.{nameof(GetSystemConfigurationRequest)}]"
                      + " Attempted to call not supported request.");
            return new GetSystemConfigurationResponse(ResponseState.StatusCode.NotSupported);
        }

        public virtual SetSystemConfigurationResponse ProcessRequest(SetSystemConfigurationRequest request)
        {
            Logger.Warn($"[{nameof(AbstractRestApi)}.{nameof(SetSystemConfigurationRequest)}]"
                      + " Attempted to call not supported request.");
            return new SetSystemConfigurationResponse(ResponseState.StatusCode.NotSupported);
        }

        /// <summary>
        /// Explicit and non-virtual, so a subclass cannot override it the way it overrides the
        /// other fallbacks. The response echoes request.TaskId alongside the Unsupported code.
        /// </summary>
        InternalTaskResponse IBoilerApi.ProcessRequest(InternalTaskRequest request)
        {
            Logger.Warn($"[{nameof(AbstractRestApi)}.{nameof(InternalTaskRequest)}]"
                      + " Attempted to call not supported request.");
            return new InternalTaskResponse(request.TaskId, ResponseState.StatusCode.NotSupported);
        }
    }
}
