/*
 * Fetches the boiler's whole error log as a collection of entries. The request has no parameters
 * besides a cancellation token and routes itself through ApiClient. The response never holds a
 * null collection.
 */
using System.Collections.Generic;
using System.Threading;
using Communicator.Response;
using static Communication.Common.Api.Requests.ResponseState;

namespace Communication.Common.Api.Requests.Errors
{
    public sealed class GetErrorLogsRequest : AbstractRequest
    {
        public GetErrorLogsRequest(CancellationToken cancellationToken = default) : base(cancellationToken)
        {
        }

        protected override IResponse Process()
        {
            return ApiClient.ProcessRequest(this);
        }

        internal override IResponse CreateResponse(StatusCode statusCode)
        {
            return new GetErrorLogsResponse(statusCode);
        }
    }

    public sealed class GetErrorLogsResponse : AbstractResponse
    {
        public IReadOnlyCollection<ErrorLogEntry> ErrorLogs { get; }

        /// <summary>
        /// This constructor uses the parameterless base constructor, so the status is
        /// AbstractResponse's default.
        /// </summary>
        public GetErrorLogsResponse(IReadOnlyCollection<ErrorLogEntry> errorLogs)
        {
            ErrorLogs = errorLogs;
        }

        public GetErrorLogsResponse(StatusCode responseCode) : base(responseCode)
        {
            // An empty list on a status-only response lets callers enumerate without a null check.
            ErrorLogs = new List<ErrorLogEntry>(0);
        }
    }
}
