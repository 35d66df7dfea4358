/*
 * Holds another exception's type name, message and detail text as plain strings, so they can be
 * carried and reported without keeping the original exception object. The message is also passed
 * to the base class, so Message and ExceptionMessage return the same text.
 */
using System;

#nullable enable

namespace Visualization.App.Model.Common.Exceptions
{
    /// <summary>
    /// A wrapped exception from 'Communication' to be used by 'Rastbuch' (cannot be serialized in
    /// library, would cause an error for attached debuggers (even if the exception was correctly
    /// handled)).
    /// </summary>
    internal sealed class WrappedUnhandledException : Exception
    {
        /// <summary>
        /// The three strings are stored as given, without null checks. When this exception is
        /// passed to ExceptionsUtil.GetExceptionDetails, all three appear in its property section.
        /// </summary>
        public WrappedUnhandledException(string exceptionName, string exceptionMessage, string exceptionDetails)
            : base(exceptionMessage)
        {
            ExceptionName = exceptionName;
            ExceptionMessage = exceptionMessage;
            ExceptionDetails = exceptionDetails;
        }

        /// <summary>
        /// Gets the original type name of the current exception.
        /// </summary>
        public string ExceptionName { get; }

        /// <summary>
        /// Gets the original exception message of the current exception.
        /// </summary>
        public string ExceptionMessage { get; }

        /// <summary>
        /// Gets the original exception details of the current exception.
        /// </summary>
        public string ExceptionDetails { get; }
    }
}
