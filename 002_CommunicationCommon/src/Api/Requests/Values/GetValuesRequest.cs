/*
 * Request that asks the boiler for one or more values by their IDs. Both constructors validate the
 * input before the request exists and reduce it to a single read-only list of IDs. Process hands
 * the request to ApiClient, and CreateResponse yields an empty GetValuesResponse that carries only
 * a status code.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Communicator;
using Communicator.Response;

namespace Communication.Common.Api.Requests.Values
{
    /// <summary>
    /// A request to get <see cref="Common.Values.IValue">values</see> from the boiler
    /// </summary>
    public sealed class GetValuesRequest : AbstractRequest
    {
        /// <summary>
        /// Gets the ids of the values which will be requested
        /// </summary>
        public IReadOnlyList<string> ValueIds { get; }

        /// <summary>
        /// Creates a new <see cref="GetValuesRequest"/> to fetch the value with the specified id
        /// </summary>
        /// <param name="valueId">The id of the value to fetch</param>
        /// <param name="cancellationToken">A cancellation token for the request</param>
        public GetValuesRequest(string valueId, CancellationToken cancellationToken = default)
            : base(cancellationToken)
        {
            // Null, empty and whitespace-only IDs are all rejected with ArgumentException.
            if (string.IsNullOrWhiteSpace(valueId))
            {
                throw new ArgumentException("You need to specify a value ID", nameof(valueId));
            }
            
            // A single ID is wrapped into a one-element array, so both constructors expose the
            // same list shape.
            ValueIds = new[] { valueId };
        }

        /// <summary>
        /// Creates a new <see cref="GetValuesRequest"/> to fetch values with the specified ids
        /// </summary>
        /// <param name="valueIds">The ids of the values to fetch</param>
        /// <param name="cancellationToken">A cancellation token for the request</param>
        public GetValuesRequest(IReadOnlyList<string> valueIds, CancellationToken cancellationToken = default)
            : base(cancellationToken)
        {
            // Only the list itself is checked; null or blank entries inside it pass through.
            if (valueIds == null || valueIds.Count == 0)
            {
                throw new ArgumentException("You need to specify at least one value ID", nameof(valueIds));
            }

            // The caller's list object is kept, not copied.
            ValueIds = valueIds;
        }

        /// <inheritdoc />
        protected override IResponse Process() => ApiClient.ProcessRequest(this);

        /// <inheritdoc />
        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
            => new GetValuesResponse(statusCode);
    }
}
