/*
 * Describes the outcome of a connect operation as one result code, plus either the new live data
 * source info on success or an optional exception on error. The constructor is private, so the two
 * factories enforce this pairing. A success result always has info and no exception. An error
 * result always has null info and has an exception only if one was passed. WasSuccessful compares
 * the code with Success for equality.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Communication.Common.Client;
using Visualization.App.Model.Common.DataSources.Info;

#nullable enable

namespace Visualization.App.Model.Common.DataSources.Manager
{
    /// <summary>
    /// Describes the result (success / error) of a connect operation.
    /// </summary>
    internal class ConnectResult
    {
        /// <summary>
        /// Gets the result code from the connect operation (describes what kind of error has occured
        /// in the case of an error).
        /// </summary>
        [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
        public ConnectResultCode ResultCode { get; }

        /// <summary>
        /// Gets a value indicating, whether this operation has succeeded.
        /// </summary>
        public bool WasSuccessful => ResultCode == ConnectResultCode.Success;

        /// <summary>
        /// Gets the exception that has occured, when the error code is <see cref="ConnectResultCode.Exception" />.
        /// </summary>
        [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
        [SuppressMessage("ReSharper", "MemberCanBeMadeStatic.Global")]
        [MaybeNull]
        public Exception Exception { get; }

        /// <summary>
        /// Gets the resulting data source info from this connect operation when it has succeeded.
        /// </summary>
        [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
        [SuppressMessage("ReSharper", "MemberCanBeMadeStatic.Global")]
        [MaybeNull]
        public LiveDataSourceInfo? DataSourceInfo { get; }

        /// <summary>
        /// Both the info and the exception can be null here; the null-forgiving operator hides this
        /// for Exception, and the MaybeNull attribute on both properties tells callers to check
        /// them.
        /// </summary>
        private ConnectResult(
            ConnectResultCode resultCode,
            LiveDataSourceInfo? dataSourceInfo,
            Exception? exception = default)
        {
            ResultCode = resultCode;
            DataSourceInfo = dataSourceInfo;
            Exception = exception!;
        }

        /// <summary>
        /// Creates a new connect result from a supplied error state consisting of one specific error
        /// code and optionally an exception (for unknown error codes).
        /// </summary>
        public static ConnectResult FromError(ConnectResultCode errorCode, Exception? exception = null)
        {
            // The result code is a single value rather than flags, so an equality test is enough
            // to refuse Success as an error code.
            if (errorCode == ConnectResultCode.Success)
            {
                throw new ArgumentException(@"Creating an error connect result with result code success is invalid!", nameof(errorCode));
            }

            // Error results always get null info, and the exception stays null unless the caller
            // supplies one, so callers must handle both properties being null.
            return new ConnectResult(errorCode, null, exception);
        }

        /// <summary>
        /// Creates a new successful connect result from a supplied <see cref="LiveDataSourceInfo" />.
        /// </summary>
        public static ConnectResult FromSuccess(LiveDataSourceInfo dataSourceInfo)
        {
            // Nullable annotations are not enforced at run time, so a null info is refused
            // explicitly; otherwise a success result could carry no source.
            if (dataSourceInfo == null)
            {
                throw new ArgumentNullException(nameof(dataSourceInfo), @"Cannot create a success connect result without a provided data source info!");
            }

            // A success result is always created without an exception.
            return new ConnectResult(ConnectResultCode.Success, dataSourceInfo);
        }
    }
}
