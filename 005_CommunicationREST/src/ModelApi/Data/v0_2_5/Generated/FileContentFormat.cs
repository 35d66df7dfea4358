/*
 * Base64 is the only member and has value 0, so it is also the default.
 */
namespace Communication.REST.ModelApi.Data.v0_2_5.Generated
{
    enum FileContentFormat
    {
        Base64
    }
}
