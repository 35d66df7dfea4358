/*
 * Request that sets the boiler's date and time to NewTime. Process hands it to ApiClient, and
 * CreateResponse builds a SetSystemDateTimeResponse with only a status code.
 */
using System;
using System.Threading;

using Communicator;
using Communicator.Response;

namespace Communication.Common.Api.Requests.System
{
    /// <summary>
    /// A request to set the date and time of the boiler
    /// </summary>
    public sealed class SetSystemDateTimeRequest : AbstractRequest
    {
        /// <summary>
        /// Gets the new value
        /// </summary>
        public DateTime NewTime { get; }

        /// <summary>
        /// Creates a new instance of <see cref="SetSystemDateTimeRequest"/>
        /// </summary>
        public SetSystemDateTimeRequest(DateTime newTime, CancellationToken cancellationToken = default)
            : base(cancellationToken)
        {
            // No range check; DateTime.MinValue or any DateTimeKind is accepted as given.
            NewTime = newTime;
        }

        /// <inheritdoc />
        protected override IResponse Process() => ApiClient.ProcessRequest(this);

        /// <inheritdoc />
        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
            => new SetSystemDateTimeResponse(statusCode);
    }
}
