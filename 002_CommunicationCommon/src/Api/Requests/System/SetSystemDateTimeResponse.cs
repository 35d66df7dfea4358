/*
 * Response carrying the boiler's date and time after a set request. Success stores the given
 * value, and the error path stores DateTime.MinValue.
 */
using System;

namespace Communication.Common.Api.Requests.System
{
    /// <summary>
    /// A response for <see cref="SetSystemDateTimeRequest"/>
    /// </summary>
    public sealed class SetSystemDateTimeResponse : AbstractResponse
    {
        /// <summary>
        /// Gets the date and time of the boiler. This might be <see cref="DateTime.MinValue"/> if the request was unsuccesful
        /// </summary>
        public DateTime DateTime { get; }

        /// <summary>
        /// Creates a new instance of <see cref="SetSystemDateTimeResponse"/> to represent a (possibly changed) value
        /// </summary>
        /// <param name="dateTime">date and time of the boiler</param>
        public SetSystemDateTimeResponse(DateTime dateTime) : base()
        {
            // Kept exactly as given, including its DateTimeKind.
            DateTime = dateTime;
        }

        /// <summary>
        /// Creates a new instance of <see cref="SetSystemDateTimeResponse"/> to represent an error
        /// </summary>
        /// <param name="responseCode">the code of the error</param>
        public SetSystemDateTimeResponse(ResponseState.StatusCode responseCode) : base(responseCode)
        {
            // To detect a failure, check WasSuccessful rather than comparing with MinValue.
            DateTime = DateTime.MinValue;
        }
    }
}
