/*
 * Describes the outcome of closing a data source as a flags value and an optional exception. The
 * constructor is private, so instances come only from the two factories. Success means the flags
 * equal exactly Success, and FromError rejects any flags that include Success, so an error result
 * never reads as successful.
 */
using System;
using System.Diagnostics.CodeAnalysis;

#nullable enable

namespace Visualization.App.Model.Common.DataSources.Manager
{
    /// <summary>
    /// Describes the result (success or error) from a close operation.
    /// </summary>
    internal class CloseResult
    {
        /// <summary>
        /// Gets the result code flags (they describe, what went wrong if it did go wrong).
        /// </summary>
        [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
        public CloseResultCodeFlags ResultCodeFlags { get; }

        /// <summary>
        /// Gets a value indicating, whether this operation has succeeded.
        /// </summary>
        public bool WasSuccessful => ResultCodeFlags == CloseResultCodeFlags.Success;

        /// <summary>
        /// Gets the exception that has occured, when the flag <see cref="CloseResultCodeFlags.Error" />.
        /// </summary>
        [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
        [SuppressMessage("ReSharper", "MemberCanBeMadeStatic.Global")]
        [MaybeNull]
        public Exception Exception { get; }

        /// <summary>
        /// The null-forgiving operator lets a null exception be stored in a property declared
        /// non-nullable. The MaybeNull attribute tells callers to check it.
        /// </summary>
        private CloseResult(
            CloseResultCodeFlags resultCodeFlags,
            Exception? exception = default)
        {
            ResultCodeFlags = resultCodeFlags;
            Exception = exception!;
        }

        /// <summary>
        /// Creates a new close result from a supplied error state consisting of flags describing the
        /// problem and optionally an exception.
        /// </summary>
        public static CloseResult FromError(CloseResultCodeFlags errorCodeFlags, Exception exception)
        {
            // Any combination that contains the Success flag is rejected with an
            // ArgumentException.
            if (errorCodeFlags.HasFlag(CloseResultCodeFlags.Success))
            {
                throw new ArgumentException(@"Creating an error close result with the result code flag success is invalid!", nameof(errorCodeFlags));
            }

            // The exception parameter is not checked, so a null value passed here is stored as-is.
            return new CloseResult(errorCodeFlags, exception);
        }

        /// <summary>
        /// Creates a new successful close result.
        /// </summary>
        public static CloseResult FromSuccess()
        {
            // A success result never carries an exception.
            return new CloseResult(CloseResultCodeFlags.Success);
        }
    }
}
