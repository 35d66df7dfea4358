/*
 * Asks the boiler to acknowledge one error, identified by its key, and reports whether that
 * happened. The request routes itself through ApiClient. A status-only response reports
 * Acknowledged as false.
 */
using System;
using System.Threading;
using Communicator.Response;
using static Communication.Common.Api.Requests.ResponseState;

namespace Communication.Common.Api.Requests.Errors
{
    public sealed class AcknowledgeErrorRequest : AbstractRequest
    {
        public ErrorEntryKey ErrorKey { get; }

        public AcknowledgeErrorRequest(ErrorEntryKey errorKey, CancellationToken cancellationToken = default) : base(cancellationToken)
        {
            // A null key is rejected at construction time, so every request that reaches ApiClient
            // carries a key.
            ErrorKey = errorKey ?? throw new ArgumentNullException(nameof(errorKey));
        }

        protected override IResponse Process()
        {
            return ApiClient.ProcessRequest(this);
        }

        internal override IResponse CreateResponse(StatusCode statusCode)
        {
            return new AcknowledgeErrorResponse(statusCode);
        }
    }

    public sealed class AcknowledgeErrorResponse : AbstractResponse
    {
        public bool Acknowledged { get; }

        /// <summary>
        /// This constructor uses the parameterless base constructor, so the status is
        /// AbstractResponse's default.
        /// </summary>
        public AcknowledgeErrorResponse(bool acknowledged)
        {
            Acknowledged = acknowledged;
        }

        /// <summary>
        /// false here does not distinguish a refusal from a failed call. The status code has to be
        /// checked to tell them apart.
        /// </summary>
        public AcknowledgeErrorResponse(StatusCode responseCode) : base(responseCode)
        {
            Acknowledged = false;
        }
    }
}
