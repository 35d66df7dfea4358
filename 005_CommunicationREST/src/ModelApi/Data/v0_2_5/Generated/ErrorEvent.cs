/*
 * Unknown is 0, so an unset ErrorEvent reads as Unknown.
 */
namespace Communication.REST.ModelApi.Data.v0_2_5.Generated
{
    enum ErrorEvent
    {
        Unknown,
        Occurred,
        Gone,
        Acknowledged
    }
}
