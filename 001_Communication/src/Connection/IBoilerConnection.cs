/*
 * Defines what callers can do with one boiler connection. They can subscribe to events for new
 * error logs, connection status, forcing state, user, configuration and time changes. They can
 * check whether a value is visible or an API feature is supported, and read connection info,
 * status info and a value data service. They can also send requests: each request method is
 * asynchronous, takes a typed request object and returns a task of the matching response type.
 */
using System.Threading.Tasks;
using Communication.Common.Api;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Api.Requests.Values;
using Communication.Common.Api.Requests.Forcing;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Lang;
using Communication.Common.Api.Requests.Reset;
using Communication.Common.Api.Requests.System;
using Communication.Common.Client;
using System;
using Communication.Common.Values;
using Communication.Common.Values.Service;

namespace Communication.Connection;

/// <summary>
/// Extends IDisposable, so whoever holds a connection releases it through Dispose.
/// </summary>
public interface IBoilerConnection : IDisposable
{
    /// <summary>
    /// The events are declared with nullable delegate types, so having no subscribers is a valid
    /// state.
    /// </summary>
    event EventHandler<NewErrorLogEventArgs>? OnErrorLogReceived;
    event EventHandler<ConnectionStatusChangedEventArgs>? OnConnectionStatusChanged;
    event EventHandler<ForcingEnabledChangedEventArgs>? OnForcingEnabledChanged;
    /// <summary>
    /// Raised after every login and logout; carries the id of this connection.
    /// </summary>
    event Action<string?>? OnUserChanged;
    event EventHandler<ConfigurationChangedEventArgs>? OnConfigurationChanged;
    /// <summary>
    /// Unlike the other change events, OnTimeChanged passes no arguments, so subscribers must fetch
    /// the new time themselves, for example through GetSystemDateTimeAsync.
    /// </summary>
    event Action? OnTimeChanged;
    /// <summary>
    /// filterPermission is optional and defaults to null, so the one-argument call is valid.
    /// </summary>
    bool IsValueVisible(IValueDescriptor valueDescriptor, Permission? filterPermission = null);
    /// <summary>
    /// Features are named by the ApiFeature type nested in IBoilerApi.
    /// </summary>
    bool IsFeatureSupported(IBoilerApi.ApiFeature feature);
    ConnectionInfo ConnectionInfo { get; }
    /// <summary>
    /// StatusInfo has only internal setters, so code outside this assembly can read it but not
    /// change it.
    /// </summary>
    StatusInfo StatusInfo { get; }
    IValueDataService DataService { get; }
    Task<PongResponse> PingAsync(PingRequest request);
    Task<LoginResponse> LoginAsync(LoginRequest request);
    Task<LogoutResponse> LogoutAsync(LogoutRequest request);
    Task<GetComponentsResponse> GetComponentsAsync(GetComponentsRequest request);
    Task<GetValuesResponse> GetValuesAsync(GetValuesRequest request);
    Task<SetValueResponse> SetValueAsync(SetValueRequest request);
    Task<ForceValueResponse> ForceValueAsync(ForceValueRequest request);
    Task<EnableForcingResponse> EnableForcingAsync(EnableForcingRequest request);
    Task<GetLanguageFileResponse> GetLanguageFilesAsync(GetLanguageFileRequest request);
    Task<GetVersionsResponse> GetVersionsAsync(GetVersionsRequest request);
    Task<GetCustomerInfoResponse> GetCustomerInfoAsync(GetCustomerInfoRequest request);
    Task<SetCustomerInfoResponse> SetCustomerInfoAsync(SetCustomerInfoRequest request);
    Task<GetErrorLogsResponse> GetErrorLogsAsync(GetErrorLogsRequest request);
    Task<AcknowledgeErrorResponse> AcknowledgeErrorAsync(AcknowledgeErrorRequest request);
    Task<GetSystemDateTimeResponse> GetSystemDateTimeAsync(GetSystemDateTimeRequest request);
    Task<SetSystemDateTimeResponse> SetSystemDateTimeAsync(SetSystemDateTimeRequest request);
    Task<ResetResponse> ResetAsync(ResetRequest request);
    Task<SetBoilerLanguageResponse> SetBoilerLanguageAsync(SetBoilerLanguageRequest request);
    Task<RemoteControlResponse> RemoteControlAsync(RemoteControlRequest request);
    Task<TriggerFunctionResponse> TriggerFunctionAsync(TriggerFunctionRequest request);
    Task<SetBoilerReleaseCodeResponse> SetBoilerReleaseCodeAsync(SetBoilerReleaseCodeRequest request);
    Task<GetSystemConfigurationResponse> GetSystemConfigurationAsync(GetSystemConfigurationRequest request);
    Task<SetSystemConfigurationResponse> SetSystemConfigurationAsync(SetSystemConfigurationRequest request);
}
