/*
 * Holds the outcome of a user change on a connection, and turns the codes of three communication
 * layers into one ChangeUserState: login failure reasons, connect result codes and response status
 * codes. Each converter is a pure switch whose fallback arm is UnknownError, so a code without its
 * own arm never throws and is reported as an unknown error.
 */
using System;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Client;
using static Communication.Common.Api.Requests.ResponseState;

namespace Visualization.App.Model.ConnectionEstablishment
{
    /// <summary>
    /// The steps and outcomes of changing the user of a connection.
    /// </summary>
    public enum ChangeUserState
    {
        None,
        Authenticate,
        Cancelling,
        Cancelled,
        Success,
        Timeout,
        InvalidCredentials,
        LicenseLoadFailed,
        LicenseInvalidContent,
        LicenseNotValidYet,
        LicenseExpired,
        LicenseInvalidCertificate,
        LicenseNoRootCA,
        LicenseInvalidSignature,
        LicenseNotAllowedDomainRestriction,
        UnknownError
    }

    /// <summary>
    /// Pairs a state with the exception that led to it, if there was one. Outcomes without an
    /// exception keep the default null.
    /// </summary>
    public class ChangeUserResult
    {
        public ChangeUserResult(ChangeUserState result, Exception exception = null)
        {
            Result = result;
            Exception = exception;
        }

        public ChangeUserState Result { get; }

        public Exception Exception { get; }

        /// <summary>
        /// None means the login did not fail, so it becomes Success. For example,
        /// LoginFailureReason.LicenseExpired yields ChangeUserState.LicenseExpired. Any reason not
        /// listed here yields UnknownError.
        /// </summary>
        public static ChangeUserState ConvertLoginFailureCode(LoginFailureReason reason)
        {
            return reason switch
            {
                LoginFailureReason.None => ChangeUserState.Success,
                LoginFailureReason.InvalidCredentials => ChangeUserState.InvalidCredentials,
                LoginFailureReason.LicenseInvalidContent => ChangeUserState.LicenseInvalidContent,
                LoginFailureReason.LicenseNotValidYet => ChangeUserState.LicenseNotValidYet,
                LoginFailureReason.LicenseExpired => ChangeUserState.LicenseExpired,
                LoginFailureReason.LicenseInvalidCertificate => ChangeUserState.LicenseInvalidCertificate,
                LoginFailureReason.LicenseNoRootCA => ChangeUserState.LicenseNoRootCA,
                LoginFailureReason.LicenseInvalidSignature => ChangeUserState.LicenseInvalidSignature,
                _ => ChangeUserState.UnknownError
            };
        }

        /// <summary>
        /// Maps the result of a connect attempt: each login licence code keeps its licence meaning,
        /// so LoginLicenseNoRootCA becomes LicenseNoRootCA and InvalidLoginCredentials becomes
        /// InvalidCredentials. Cancellation has its own state as well.
        /// </summary>
        public static ChangeUserState ConvertConnectResultCode(ConnectResultCode code)
        {
            return code switch
            {
                ConnectResultCode.Success => ChangeUserState.Success,
                ConnectResultCode.Cancelled => ChangeUserState.Cancelled,
                ConnectResultCode.InvalidLoginCredentials => ChangeUserState.InvalidCredentials,
                ConnectResultCode.LoginLicenseLoadFailed => ChangeUserState.LicenseLoadFailed,
                ConnectResultCode.LoginLicenseInvalidContent => ChangeUserState.LicenseInvalidContent,
                ConnectResultCode.LoginLicenseNotValidYet => ChangeUserState.LicenseNotValidYet,
                ConnectResultCode.LoginLicenseExpired => ChangeUserState.LicenseExpired,
                ConnectResultCode.LoginLicenseInvalidCertificate => ChangeUserState.LicenseInvalidCertificate,
                ConnectResultCode.LoginLicenseNoRootCA => ChangeUserState.LicenseNoRootCA,
                ConnectResultCode.LoginLicenseInvalidSignature => ChangeUserState.LicenseInvalidSignature,
                ConnectResultCode.LoginLicenseNotAllowedDomainRestriction => ChangeUserState.LicenseNotAllowedDomainRestriction,
                _ => ChangeUserState.UnknownError
            };
        }

        /// <summary>
        /// StatusCode is reached through the static import of ResponseState. Only four statuses
        /// have their own state, and an Unauthorized response is read as InvalidCredentials. Every
        /// other status becomes UnknownError.
        /// </summary>
        public static ChangeUserState ConvertResponseCode(StatusCode code)
        {
            return code switch
            {
                StatusCode.Success => ChangeUserState.Success,
                StatusCode.Cancelled => ChangeUserState.Cancelled,
                StatusCode.Timeout => ChangeUserState.Timeout,
                StatusCode.Unauthorized => ChangeUserState.InvalidCredentials,
                _ => ChangeUserState.UnknownError
            };
        }
    }
}
