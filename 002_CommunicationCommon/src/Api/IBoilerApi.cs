/*
 * Defines one processing method per request type, each returning that request's own response type.
 * Every request's Process passes itself to an implementation of these overloads through ApiClient.
 * The overload is therefore chosen by the request's static type, not its runtime type.
 * Implementations and callers both depend on that pairing of request and response types.
 * IsFeatureSupported takes an ApiFeature value and tells callers beforehand whether a node handles
 * a given kind of request.
 */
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

namespace Communication.Common.Api
{
    /// <summary>
    /// This interface provides methods for communicating with a boiler node.
    /// </summary>
    public interface IBoilerApi
    {
        /// <summary>
        /// Checks if this node supports a certain feature.
        /// Due to version differences, not all nodes support all (new) features, which is why it should be checked before using api calls.
        /// </summary>
        bool IsFeatureSupported(ApiFeature feature);

        #region System Features
        /// <summary>
        /// Used to check the boiler's reachability.
        /// </summary>
        PongResponse ProcessRequest(PingRequest request);

        /// <summary>
        /// Used to log into a given account.
        /// This allows accessing a limited amount of functionality, based on the account permission.
        /// </summary>
        LoginResponse ProcessRequest(LoginRequest request);

        /// <summary>
        /// Used to log the current account out.
        /// </summary>
        LogoutResponse ProcessRequest(LogoutRequest request);
        GetComponentsResponse ProcessRequest(GetComponentsRequest request);
        GetValuesResponse ProcessRequest(GetValuesRequest request);
        /// <summary>
        /// ForceValueRequest derives from SetValueRequest. A ForceValueRequest held in a
        /// SetValueRequest variable would bind here, not to the next overload.
        /// </summary>
        SetValueResponse ProcessRequest(SetValueRequest request);
        /// <summary>
        /// This overload is reached because ForceValueRequest.Process passes itself with its exact
        /// static type.
        /// </summary>
        ForceValueResponse ProcessRequest(ForceValueRequest request);
        EnableForcingResponse ProcessRequest(EnableForcingRequest request);
        GetLanguageFileResponse ProcessRequest(GetLanguageFileRequest request);
        GetVersionsResponse ProcessRequest(GetVersionsRequest request);
        GetCustomerInfoResponse ProcessRequest(GetCustomerInfoRequest request);
        SetCustomerInfoResponse ProcessRequest(SetCustomerInfoRequest request);
        GetErrorLogsResponse ProcessRequest(GetErrorLogsRequest request);
        AcknowledgeErrorResponse ProcessRequest(AcknowledgeErrorRequest request);
        GetSystemDateTimeResponse ProcessRequest(GetSystemDateTimeRequest request);
        SetSystemDateTimeResponse ProcessRequest(SetSystemDateTimeRequest request);
        ResetResponse ProcessRequest(ResetRequest request);
        SetBoilerLanguageResponse ProcessRequest(SetBoilerLanguageRequest request);
        RemoteControlResponse ProcessRequest(RemoteControlRequest request);
        TriggerFunctionResponse ProcessRequest(TriggerFunctionRequest request);
        SetBoilerReleaseCodeResponse ProcessRequest(SetBoilerReleaseCodeRequest request);
        /// <summary>
        /// This member is internal, so code outside this assembly can see neither it nor
        /// InternalTaskRequest.
        /// </summary>
        internal InternalTaskResponse ProcessRequest(InternalTaskRequest request);
        GetSystemConfigurationResponse ProcessRequest(GetSystemConfigurationRequest request);
        SetSystemConfigurationResponse ProcessRequest(SetSystemConfigurationRequest request);
        #endregion

        /// <summary>
        /// Represents api versions for different boiler API functionality.
        /// Due to version differences, not all nodes support all (new) features.
        /// </summary>
        public enum ApiFeature
        {
            /// <summary>
            /// Members take values from 0 in declaration order, so inserting one in the middle
            /// shifts every later value. That matters wherever these values are stored or compared
            /// as numbers.
            /// </summary>
            Ping,
            /// <summary>
            /// Login is split into three features, one per credential kind, because a node may
            /// support some kinds and not others.
            /// </summary>
            LoginUserCode,
            LoginUserPassword,
            LoginLicenseFile,
            Logout,

            GetComponents,
            GetValues,
            SetValue,
            ForceValue,
            EnableForcing,
            /// <summary>
            /// This flag covers GetLanguageFileRequest. InternalTaskRequest has no feature flag at
            /// all.
            /// </summary>
            GetLanguageFiles,
            GetVersions,
            GetCustomerInfo,
            SetCustomerInfo,
            GetErrorLogs,
            AcknowledgeError,
            GetSystemTime,
            SetSystemTime,
            Reset,
            SetBoilerLanguage,

            RemoteControl,

            TriggerFunction,

            SetBoilerReleaseCode,

            GetSystemConfiguration,
            SetSystemConfiguration,

            // Data a controller may offer, asked for by the REST client
            PrimaryCircuitTemperatures,
            SecondaryCircuitTemperatures,
            DhwTemperatures,
            HeatStorageTankTemperatures,
            InletOutletPressure,
            InletOutletTemperature,
            VentingTemperatues,
            OutdoorTemperature,
            CurrentPower,
            DhwOperationHours,
            DhwPumpOperationHours,
            HeatingOperationHours,
            MaintenanceDue,
            UpdatesAvailable,
        }
    }
}
