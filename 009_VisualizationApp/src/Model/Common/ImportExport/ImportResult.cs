/*
 * Carries the outcome of an import: a result code, plus the imported data source info on success
 * or the exception on failure. The static factories keep code and payload consistent.
 * FromException picks the code from the exception's type.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security;
using System.Threading.Tasks;
using Communication.REST.Exceptions;
using Visualization.App.Model.Common.DataSources.Info;

namespace Visualization.App.Model.Common.ImportExport
{
    class ImportResult
    {
        public ImportResultCode ResultCode { get; }

        /// <summary>
        /// Based only on the code, so FromSuccessNoDataSource also counts as successful even though
        /// DataSourceInfo is null.
        /// </summary>
        public bool WasSuccessful => ResultCode == ImportResultCode.Success;

        [MaybeNull]
        public Exception Exception { get; }

        [MaybeNull]
        public ImportedDataSourceInfo DataSourceInfo { get; }


        protected ImportResult(ImportResultCode resultCode, ImportedDataSourceInfo? dataSourceInfo, Exception? exception = null)
        {
            ResultCode = resultCode;
            DataSourceInfo = dataSourceInfo;
            Exception = exception;
        }


        public static ImportResult FromError(ImportResultCode errorCode, Exception exception = null)
        {
            // Rejecting Success keeps an error result from reporting success. The exception itself
            // is not checked.
            if (errorCode == ImportResultCode.Success) { throw new ArgumentException("Creating an error import result with result code success is invalid!", nameof(errorCode)); }
            return new ImportResult(errorCode, null, exception);
        }

        public static ImportResult FromSuccess(ImportedDataSourceInfo dataSourceInfo)
        {
            if (dataSourceInfo == null) { throw new ArgumentNullException(paramName: nameof(dataSourceInfo), $"Cannot create a success import result without a provided data source info!"); }
            return new ImportResult(ImportResultCode.Success, dataSourceInfo);
        }

        /// <summary>
        /// Used when the import process was successful but provided no data source.
        /// </summary>
        public static ImportResult FromSuccessNoDataSource()
        {
            return new ImportResult(ImportResultCode.Success, dataSourceInfo: null);
        }

        public static ImportResult FromException(Exception exception)
        {
            // The first matching arm wins, so FileNotFound, DirectoryNotFound and PathTooLong must
            // stay above their base IOException. A null exception matches no type and ends at
            // UnknownError. For a version error, requested 5 with maximum 3 gives Newer, and a
            // requested version equal to or below the maximum gives Older.
            var resultCode = exception switch
            {
                OperationCanceledException or TaskCanceledException => ImportResultCode.Cancelled,
                FileNotFoundException => ImportResultCode.FileNotFound,
                DirectoryNotFoundException => ImportResultCode.DirectoryNotFound,
                PathTooLongException => ImportResultCode.PathTooLong,
                IOException => ImportResultCode.IOError,
                UnauthorizedAccessException => ImportResultCode.UnauthorizedAccess,
                VersionNotSupportedException ex => ex.RequestedVersion > ex.MaxVersion ? ImportResultCode.VersionNotSupported_Newer : ImportResultCode.VersionNotSupported_Older,
                NotSupportedException => ImportResultCode.NotSupported,
                SecurityException => ImportResultCode.SecurityError,
                FileFormatException or FormatException => ImportResultCode.InvalidFileFormat,
                _ => ImportResultCode.UnknownError
            };

            return FromError(resultCode, exception);
        }
    }
}
