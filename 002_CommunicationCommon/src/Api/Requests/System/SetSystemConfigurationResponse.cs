/*
 * Response holding a status code plus text entries for configuration items that failed. The single
 * constructor builds both success and failure through the status-code base constructor.
 */
using System.Collections.Generic;

namespace Communication.Common.Api.Requests.System
{
    /// <summary>
    /// A response for <see cref="GetSystemConfigurationRequest"/>
    /// </summary>
    public sealed class SetSystemConfigurationResponse : AbstractResponse
    {
        /// <summary>
        /// Gets the informations on all failed configuration entries. If no entry failed, the list is still present but has a length of 0.
        /// </summary>
        public IReadOnlyList<string> FailedConfigurationEntryInfos { get; }

        /// <summary>
        /// Creates a new <see cref="SetSystemConfigurationResponse"/> which represents the got response
        /// </summary>
        /// <param name="responseCode">the code of the response</param>
        /// <param name="failedConfigurationEntryInfos">the informations on all failed configuration entries, might be <see langword="null"/></param>
        public SetSystemConfigurationResponse(ResponseState.StatusCode responseCode, IReadOnlyList<string> failedConfigurationEntryInfos = null) : base(responseCode)
        {
            // Null becomes an empty list, so the property is never null and an empty list means no
            // entry failed.
            FailedConfigurationEntryInfos = failedConfigurationEntryInfos ?? new List<string>(0);
        }
    }
}
