// Stand-in for the maker's request/response library, which is not served: the members that
// 001/002/005 call. Commands with the same tag run one after another on a queue of their own.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Communicator.Request;
using Communicator.Response;

namespace Communicator.Response
{
    public interface IResponse
    {
        ResponseState State { get; }
    }

    public class ResponseState
    {
        public enum CompletionType { Response, Cancelled }

        public int Code { get; }
        public CompletionType Completion { get; }

        public ResponseState(int code) : this(code, CompletionType.Response) { }

        public ResponseState(int code, CompletionType completion)
        {
            Code = code;
            Completion = completion;
        }
    }
}

namespace Communicator.Request
{
    public interface IRequestDecorator
    {
        IResponse ProcessRequest();
    }
}

namespace Communicator.Command
{
    public class RequestCommand
    {
        /// <summary>Now runs ahead of the commands already queued; the others keep their order.</summary>
        public enum RunType { Now, REGULAR, SILENT }

        private sealed class CancelledResponse : IResponse
        {
            public ResponseState State { get; } = new ResponseState(-1, ResponseState.CompletionType.Cancelled);
        }

        private readonly RunType _RunType;
        private readonly IRequestDecorator _Request;
        private readonly Action<IResponse> _Callback;
        private readonly string _Tag;

        public RequestCommand(RunType runType, IRequestDecorator request, Action<IResponse> callback, string tag)
        {
            _RunType = runType;
            _Request = request;
            _Callback = callback;
            _Tag = tag;
        }

        public void Execute() => Action.ActionManager.Instance.GetOrCreateAction(_Tag).Enqueue(this, _RunType == RunType.Now);

        internal void Run(bool cancelled) => _Callback?.Invoke(cancelled ? new CancelledResponse() : _Request.ProcessRequest());
    }
}

namespace Communicator.Action
{
    using Communicator.Command;

    /// <summary>A queue of commands for one tag, worked off in order on the thread pool.</summary>
    public class QueueAction
    {
        private readonly LinkedList<RequestCommand> _Queue = new LinkedList<RequestCommand>();
        private bool _Running;
        private bool _Cancelled;

        internal void Enqueue(RequestCommand command, bool first)
        {
            lock (_Queue)
            {
                if (first) _Queue.AddFirst(command); else _Queue.AddLast(command);
                if (_Running) return;
                _Running = true;
            }
            Task.Run(Work);
        }

        private void Work()
        {
            while (true)
            {
                RequestCommand next;
                bool cancelled;
                lock (_Queue)
                {
                    if (_Queue.Count == 0) { _Running = false; return; }
                    next = _Queue.First.Value;
                    _Queue.RemoveFirst();
                    cancelled = _Cancelled;
                }
                next.Run(cancelled);
            }
        }

        /// <summary>Commands still queued, and those that come later, are answered as cancelled.</summary>
        public void Cancel()
        {
            lock (_Queue) _Cancelled = true;
        }
    }

    public class ActionManager
    {
        public static ActionManager Instance { get; } = new ActionManager();

        private readonly ConcurrentDictionary<string, QueueAction> _Actions = new ConcurrentDictionary<string, QueueAction>();

        public QueueAction GetAction(string id) => _Actions.TryGetValue(id, out var action) ? action : null;

        internal QueueAction GetOrCreateAction(string id) => _Actions.GetOrAdd(id, _ => new QueueAction());

        public bool RemoveAction(string id)
        {
            if (!_Actions.TryRemove(id, out var action)) return false;
            action.Cancel();
            return true;
        }
    }
}
