/*
 * Carries the outcome of an export as a result code plus an optional exception. The private
 * constructor means results come only from the static factories. FromSuccess gives the success
 * result, and FromError gives any other code and rejects Success. FromException maps a caught
 * exception to a code and then calls FromError, so each result built from an exception keeps that
 * exception. WasSuccessful is true only for the Success code.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security;
using System.Threading.Tasks;

namespace Visualization.App.Model.Common.ImportExport
{
    internal class ExportResult
    {
        #region Properties

        public ExportResultCode ResultCode { get; }

        public bool WasSuccessful => ResultCode == ExportResultCode.Success;

        [MaybeNull]
        public Exception Exception { get; }

        #endregion

        #region Constructors

        private ExportResult(ExportResultCode resultCode, Exception? exception = null)
        {
            ResultCode = resultCode;
            Exception = exception;
        }

        #endregion

        #region Methods

        public static ExportResult FromError(ExportResultCode errorCode, Exception exception = null)
        {
            // Guard so that an error result can never report WasSuccessful; a success result must
            // come from FromSuccess.
            if (errorCode == ExportResultCode.Success)
                throw new ArgumentException("Creating an error export result with result code success is invalid!", nameof(errorCode));

            return new ExportResult(errorCode, exception);
        }

        public static ExportResult FromSuccess()
        {
            return new ExportResult(ExportResultCode.Success);
        }

        public static ExportResult FromException(Exception exception)
        {
            // The three subclass checks come before the IOException check because
            // FileNotFoundException, DirectoryNotFoundException and PathTooLongException all
            // derive from IOException. If IOException were tested first, a missing file would map
            // to IOError instead of FileNotFound. Exceptions that match none of the tests become
            // UnknownError.
            var resultCode =
                exception is TaskCanceledException || exception is OperationCanceledException ?
                    ExportResultCode.Cancelled :
                exception is FileNotFoundException ?
                    ExportResultCode.FileNotFound :
                exception is DirectoryNotFoundException ?
                    ExportResultCode.DirectoryNotFound :
                exception is PathTooLongException ?
                    ExportResultCode.PathTooLong :
                exception is IOException ?
                    ExportResultCode.IOError :
                exception is UnauthorizedAccessException ?
                    ExportResultCode.UnauthorizedAccess :
                exception is NotSupportedException ?
                    ExportResultCode.NotSupported :
                exception is SecurityException ?
                    ExportResultCode.SecurityError :
                    ExportResultCode.UnknownError;

            return ExportResult.FromError(resultCode, exception);
        }

        #endregion
    }
}
