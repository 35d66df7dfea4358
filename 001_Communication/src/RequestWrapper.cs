using System.Threading.Tasks;
using Communicator.Command;
using Communicator.Response;
using Communication.Common.Api.Requests;

namespace Communication
{
    public static class RequestWrapper
    {
        public static Task<T> RunCommandAsync<T>(AbstractRequest request, string actionTag,
            RequestCommand.RunType runType = RequestCommand.RunType.Now) where T : IResponse
        {
            // Continuations run asynchronously so the command's callback thread does not run the
            // awaiting caller's code inline.
            var taskToBeCompleted =
                new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

            // The callback always completes the task, so awaiting callers never hang; anything
            // other than a real response becomes an UnknownError response of the same
            // request type.
            var cmd = new RequestCommand(runType, request, r =>
            {
                if (r.State.Completion == Communicator.Response.ResponseState.CompletionType.Response)
                {
                    // TrySetResult tolerates a second callback; the cast throws if the response is
                    // not a T.
                    taskToBeCompleted.TrySetResult((T)r);
                }
                else
                {
                    var result = request.CreateResponse(Communication.Common.Api.Requests.ResponseState.StatusCode.UnknownError);
                    taskToBeCompleted.TrySetResult((T)result);
                }
            }, actionTag);

            cmd.Execute();
            return taskToBeCompleted.Task;
        }
    }
}
