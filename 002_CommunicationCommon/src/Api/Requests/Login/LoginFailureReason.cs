/*
 * Login failure reasons. A default-initialized value reads as None (0), and later members follow
 * in declaration order.
 */
namespace Communication.Common.Api.Requests.Login
{
    public enum LoginFailureReason
    {
        None,
        InvalidCredentials,
        LicenseInvalidContent,
        LicenseNotValidYet,
        LicenseExpired,
        LicenseInvalidCertificate,
        LicenseNoRootCA,
        LicenseInvalidSignature,
        UnknownError,
        UserMissing,
        FullAccessBlocked,
        GuestAccessBlocked,
        PasswordExpired,
        NewPasswordInvalid
    }
}
