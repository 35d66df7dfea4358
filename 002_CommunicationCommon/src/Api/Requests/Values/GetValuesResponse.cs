/*
 * Response holding the values read by GetValuesRequest. The success constructor takes the values
 * as given, while the error constructor leaves an empty list, so Values is not null on that path.
 */
using System.Collections.Generic;

using Communication.Common.Values;

namespace Communication.Common.Api.Requests.Values
{
    /// <summary>
    /// A response for <see cref="GetValuesRequest"/>
    /// </summary>
    public sealed class GetValuesResponse : AbstractResponse
    {
        /// <summary>
        /// Gets the list of assessed values. If the request was successful, this should be identical to the amount in the request. Otherwise, it is empty.
        /// </summary>
        public IReadOnlyList<IValue> Values { get; }

        /// <summary>
        /// Creates a new instance of <see cref="GetValuesResponse"/>
        /// </summary>
        /// <param name="values">the values assessed by the request </param>
        public GetValuesResponse(IReadOnlyList<IValue> values) : base()
        {
            // Not null-checked; the list is stored as passed.
            Values = values;
        }


        /// <summary>
        /// Creates a new instance of <see cref="GetValuesResponse"/>
        /// </summary>
        /// <param name="responseCode">the response code of the request</param>
        public GetValuesResponse(ResponseState.StatusCode responseCode) : base(responseCode)
        {
            // An empty list with capacity 0, so callers can iterate after a failure without a null
            // check.
            Values = new List<IValue>(0);
        }
    }
}
