/*
 * Turns a communication StatusCode into a short localized text read from the shared
 * ViewLocalizationManager instance. Each known code has its own text. Any other value falls to a
 * generic unknown-error text, so the method never fails for an unexpected code.
 * GenericResponseException uses this mapping for its default message.
 */
using static Communication.Common.Api.Requests.ResponseState;
using Visualization.App.Model.Common.Localization;

#nullable enable

namespace Visualization.App.Model.Common.Exceptions
{
    /// <summary>
    /// Utils to provide localized strings for the respective <see cref="StatusCode" />. They may be
    /// used to display generic errors from communication to the user.
    /// </summary>
    internal static class ResponseStatusCodeExtensions
    {
        /// <summary>
        /// Gets a localized message corresponding to the response status code leading up to this
        /// exception. You should use this message to display very generic (unknown) errors. The
        /// messages themselves are not very verbose so that they can be provided in any context
        /// (communication). If you know the exact scope of communication, you should always display
        /// that instead of providing this generic error.
        /// </summary>
        public static string GetLocalizedMessage(this StatusCode statusCode)
        {
            // The singleton is fetched on every call, and no state is kept in this class.
            var manager = ViewLocalizationManager.Instance;

            // Every other value, including a numeric value with no named member, takes the last
            // arm.
            return statusCode switch
            {
                StatusCode.Cancelled => manager.TXT_RESPONSE_CODE_CANCELLED,
                StatusCode.Timeout => manager.TXT_RESPONSE_CODE_TIMEOUT,
                StatusCode.NotSupported => manager.TXT_RESPONSE_CODE_NOT_SUPPORTED,
                StatusCode.Unauthorized => manager.TXT_RESPONSE_CODE_UNAUTHORIZED,
                StatusCode.BadRequest => manager.TXT_RESPONSE_CODE_BAD_REQUEST,
                StatusCode.InvalidResponse => manager.TXT_RESPONSE_CODE_INVALID_RESPONSE,

                _ => manager.TXT_RESPONSE_CODE_UNKNOWN_ERROR
            };
        }
    }
}
