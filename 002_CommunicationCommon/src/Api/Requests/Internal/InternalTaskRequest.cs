/*
 * An internal request that carries a numeric task id through ApiClient to the boiler interface's
 * internal overload, together with a response that returns the same id.
 */
using System.Threading;
using Communicator.Response;
using static Communication.Common.Api.Requests.ResponseState;

namespace Communication.Common.Api.Requests.Internal
{
    internal sealed class InternalTaskRequest : AbstractRequest
    {
        public int TaskId { get; }
        public InternalTaskRequest(int taskId, CancellationToken cancellationToken = default) : base(cancellationToken)
        {
            TaskId = taskId;
        }

        protected override IResponse Process()
        {
            return ApiClient.ProcessRequest(this);
        }

        internal override IResponse CreateResponse(StatusCode statusCode)
        {
            // Unlike the other requests, the status-only response keeps this request's TaskId, so
            // a failure can still be matched to its task.
            return new InternalTaskResponse(TaskId, statusCode);
        }
    }

    internal class InternalTaskResponse : AbstractResponse
    {
        public int TaskId { get; }

        public InternalTaskResponse(int taskId, StatusCode responseCode) : base(responseCode)
        {
            TaskId = taskId;
        }
    }
}
