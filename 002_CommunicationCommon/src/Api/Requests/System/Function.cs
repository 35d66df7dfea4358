/*
 * Six operating functions with explicit values 0 to 5, where Automatic is 4 and Off is 5.
 */
namespace Communication.Common.Api.Requests.System
{
    public enum Function
    {
        ExtraHeating = 0,
        ChimneySweeperNominalLoad = 1,
        ChimneySweeperPartialLoad = 2,
        CleaningService = 3,
        Automatic = 4,
        Off = 5
    }
}
