/*
 * Bit flags so that events combine. For example, Created | Solved is 5.
 */
using System;

namespace Communication.Common.Api.Requests.Errors
{
    [Flags]
    public enum ErrorLogEventFlags
    {
        None = 0,
        Created = 1,
        Acknowledged = 2,
        Solved = 4,
        Deleted = 8
    }
}
