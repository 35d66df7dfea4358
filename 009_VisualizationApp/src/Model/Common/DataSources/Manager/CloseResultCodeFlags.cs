/*
 * UnknownError contains the Error bit, so testing for Error matches both codes.
 */
using System;

namespace Visualization.App.Model.Common.DataSources.Manager
{
    [Flags]
    internal enum CloseResultCodeFlags
    {
        Success = 1 << 0,
        Error = 1 << 1,
        UnknownError = Error | 1 << 2
    }
}
