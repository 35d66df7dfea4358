/*
 * Turns a CancellationToken into a Task that completes when the token is canceled, so it can be
 * combined with other tasks, for example in Task.WhenAny.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Common.Concurrency
{
    public static class TaskExtensions
    {
        public static Task WhenCanceled(this CancellationToken cancellationToken)
        {
            var taskCompletionSource = new TaskCompletionSource<bool>();
            // If the token is already canceled, the callback runs at once and the returned task is
            // already complete. A token that can never be canceled gives a task that never
            // completes. Continuations may run inline on the thread that calls Cancel.
            cancellationToken.Register(s => ((TaskCompletionSource<bool>)s).SetResult(true), taskCompletionSource);
            return taskCompletionSource.Task;
        }
    }
}
