/*
 * None is 0 and therefore the default, and the values run in order up to Empty = 9.
 */
namespace Communication.REST.ModelApi.Data.v0_2_5.Generated
{
    enum LicenseInvalidReason
    {
        None,
        InvalidLicenseContent,
        NotValidYet,
        Expired,
        InvalidCertificate,
        NoRootCA,
        InvalidSignature,
        Usb,
        InternalError,
        Empty,
    }
}
