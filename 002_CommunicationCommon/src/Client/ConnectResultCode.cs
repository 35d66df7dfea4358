/*
 * Results of a connect attempt, the type that IApiClient.ConnectAsync returns. Members are
 * numbered implicitly from Init at 0, with Success at 2, so inserting a member shifts every later
 * value.
 */
namespace Communication.Common.Client
{
    public enum ConnectResultCode
    {
        Init,
        UnknownError,
        Success,
        ConnectionLost,
        NotReachable,
        ProtocolError,
        ControllerTypeIncompatible,
        InvalidLoginCredentials,
        Cancelled,
        LanguageFileError,
        ConflictingCacheKey,
        InterfaceError, // COM Port could not be opened (e.g. already in use or not found).
        NoLicense,
        TimeDifference,
        VersionIncompatibleDeviceProtocolOutdated,
        VersionIncompatibleVisuUpdateRequired,
        InvalidServerCertificate,
        RequiresAutoReconnect,

        /// <summary>
        /// The blank line does not restart numbering, so the login licence codes continue directly
        /// and LoginLicenseInvalidContent is 18.
        /// </summary>
        LoginLicenseInvalidContent,
        LoginLicenseNotValidYet,
        LoginLicenseExpired,
        LoginLicenseInvalidCertificate,
        LoginLicenseNoRootCA,
        LoginLicenseInvalidSignature,
        LoginLicenseLoadFailed,
        LoginLicenseNotAllowedDomainRestriction,
        InvalidHost,
        OtherProtocolLicensed
    }
}
