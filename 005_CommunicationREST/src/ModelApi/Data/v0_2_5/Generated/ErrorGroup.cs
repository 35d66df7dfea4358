/*
 * Unknown is 0, so an unset ErrorGroup defaults to Unknown.
 */
namespace Communication.REST.ModelApi.Data.v0_2_5.Generated
{
    enum ErrorGroup
    {
        Unknown,
        Boiler,
        Hydraulics,
        Modules
    }
}
