/*
 * Error severities, fixed at 0 to 3 in declaration order.
 */
namespace Communication.Common.Api.Requests.Errors
{
    public enum Severity
    {
        Info = 0,
        Warning = 1,
        Error = 2,
        Alarm = 3
    }
}
