/*
 * Error groups. Unknown is 0, and the others count up from 1.
 */
namespace Communication.Common.Api.Requests.Errors
{
    public enum ErrorGroup
    {
        Unknown = 0,
        Boiler,
        Delivery,
        Environment,
        Hydraulics,
        Modules
    }
}
