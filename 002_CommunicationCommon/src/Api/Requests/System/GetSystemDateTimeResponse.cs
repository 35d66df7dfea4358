/*
 * Response carrying the boiler's date and time. Success stores the given value, and the error path
 * stores DateTime.MinValue.
 */
using System;

namespace Communication.Common.Api.Requests.System
{
    /// <summary>
    /// A response for <see cref="GetSystemDateTimeRequest"/>
    /// </summary>
    public sealed class GetSystemDateTimeResponse : AbstractResponse
    {
        /// <summary>
        /// Gets the date and time of the boiler. This might be <see cref="DateTime.MinValue"/> if the request was unsuccesful
        /// </summary>
        public DateTime DateTime { get; }

        /// <summary>
        /// Creates a new instance of <see cref="GetSystemDateTimeResponse"/> to represent a (possibly changed) value
        /// </summary>
        /// <param name="dateTime">date and time of the boiler</param>
        public GetSystemDateTimeResponse(DateTime dateTime) : base()
        {
            // Stored as given, with its DateTimeKind unchanged.
            DateTime = dateTime;
        }

        /// <summary>
        /// Creates a new instance of <see cref="GetSystemDateTimeResponse"/> to represent an error
        /// </summary>
        /// <param name="responseCode">the code of the error</param>
        public GetSystemDateTimeResponse(ResponseState.StatusCode responseCode) : base(responseCode)
        {
            // MinValue fills the property after a failure; check WasSuccessful rather than
            // comparing against MinValue to detect the failure.
            DateTime = DateTime.MinValue;
        }
    }
}
