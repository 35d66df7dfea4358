/*
 * Request carrying one value to write to the boiler. The constructor refuses a missing value or an
 * ID that is null, empty or whitespace, and Process passes the request to ApiClient.
 */
using System;
using System.Threading;

using Communicator;
using Communicator.Response;

namespace Communication.Common.Api.Requests.Values
{
    /// <summary>
    /// Represents a request to set a value
    /// </summary>
    public class SetValueRequest : AbstractRequest
    {
        /// <summary>
        /// Gets the new value
        /// </summary>
        public Common.Values.IValue NewValue { get; }

        /// <summary>
        /// Creates a new instance
        /// </summary>
        /// <param name="value">the new value</param>
        /// <param name="cancellationToken">A cancellation token for the request</param>
        public SetValueRequest(Common.Values.IValue value, CancellationToken cancellationToken = default) : base(cancellationToken)
        {
            // The null check runs first, so value.Id is only read when a value exists.
            if (value == null || string.IsNullOrWhiteSpace(value.Id))
            {
                throw new ArgumentException("Value was null or value ID was empty!", "value");
            }

            // The value object is kept as passed.
            NewValue = value;
        }

        /// <inheritdoc />
        protected override IResponse Process() => ApiClient.ProcessRequest(this);

        /// <inheritdoc />
        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode) => new SetValueResponse(statusCode);
    }
}
