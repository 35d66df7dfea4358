/*
 * Two power states set explicitly to Automatic 0 and Off 1, unlike Function, where the same names
 * are 4 and 5.
 */
namespace Communication.Common.Api.Requests.System
{
    public enum PowerState
    {
        Automatic = 0,
        Off = 1
    }
}
