/*
 * Carries a communication StatusCode as an exception and derives two display values from it. The
 * localized message is delegated to the StatusCode extension. The severity is Warning for
 * cancellation, timeout, not-supported and unauthorized, and Error for every other code.
 */
using System;
using static Communication.Common.Api.Requests.ResponseState;
using Visualization.App.ViewModel.Dialog.Generic;

#nullable enable

namespace Visualization.App.Model.Common.Exceptions
{
    /// <summary>
    /// A generic that defines an exception with a familiar response status code.
    /// </summary>
    internal class GenericResponseException : Exception
    {
        /// <summary>
        /// The parameterless base constructor is used, so Message holds only the framework's
        /// default text; user-facing text should come from GetDefaultLocalizedMessage.
        /// </summary>
        public GenericResponseException(StatusCode responseStatusCode)
        {
            ResponseStatusCode = responseStatusCode;
        }

        public StatusCode ResponseStatusCode { get; }

        /// <summary>
        /// Gets a localized message, which may be used to display. In some cases the exception may
        /// provide additional context details, in which case it is recommended to overwrite this
        /// method or extend it using the base method.
        /// </summary>
        public string GetDefaultLocalizedMessage()
        {
            return ResponseStatusCode.GetLocalizedMessage();
        }

        /// <summary>
        /// Gets the default severity for this kind of exception.
        /// </summary>
        public Severity GetDefaultSeverity()
        {
            // NotAuthenticated is not listed here, so it falls to Error, even though its localized
            // text is the same as the text for Unauthorized.
            return ResponseStatusCode switch
            {
                StatusCode.Cancelled => Severity.Warning,
                StatusCode.Timeout => Severity.Warning,
                StatusCode.NotSupported => Severity.Warning,
                StatusCode.Unauthorized => Severity.Warning,
                _ => Severity.Error
            };
        }
    }
}
