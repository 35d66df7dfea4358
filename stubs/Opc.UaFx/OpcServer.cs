// Stand-in for the server side of the OPC UA SDK (Opc.UaFx.Server), which is not served: node
// managers, the server with its state and session events, sessions, identities and user checks,
// all in memory with no network stack. Clients are stood in for by OpenSession/CloseSession.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Opc.UaFx.Server
{
    public sealed class OpcNodeReferenceCollection
    {
        private readonly List<(IOpcNode Node, OpcNodeId ReferenceId)> _References = new List<(IOpcNode, OpcNodeId)>();

        /// <summary>
        /// References are only kept here and never read; Opc.UaFx uses them to link the given node
        /// under the referenced node, such as the Objects folder, so clients can browse to it.
        /// </summary>
        public void Add(IOpcNode node, OpcNodeId referenceId)
        {
            _References.Add((node, referenceId));
        }
    }

    /// <summary>
    /// Holds the top nodes of one namespace. Its nodes are created when a server starts with it.
    /// </summary>
    public abstract class OpcNodeManager : IDisposable
    {
        private readonly List<IOpcNode> _Nodes = new List<IOpcNode>();
        private OpcServer _Server;

        protected OpcNodeManager(string namespaceUri)
        {
            // Every manager gets namespace index 2 here; Opc.UaFx gives each namespace its own
            // index from the server's namespace table.
            DefaultNamespace = new OpcNamespace(namespaceUri, 2);
        }

        public OpcNamespace DefaultNamespace { get; }

        public OpcContext SystemContext => _Server?.SystemContext ?? OpcContext.Empty;

        public IEnumerable<IOpcNode> Nodes
        {
            get
            {
                lock (_Nodes)
                {
                    return _Nodes.ToList();
                }
            }
        }

        internal void Initialize(OpcServer server)
        {
            _Server = server;
            foreach (IOpcNode node in CreateNodes(new OpcNodeReferenceCollection()))
            {
                AddNode(node);
            }
        }

        protected virtual IEnumerable<IOpcNode> CreateNodes(OpcNodeReferenceCollection references)
        {
            return Enumerable.Empty<IOpcNode>();
        }

        /// <summary>
        /// Nothing in this stub asks this; Opc.UaFx calls it to decide which nodes a client may
        /// see.
        /// </summary>
        protected virtual bool IsNodeAccessible(OpcContext context, OpcNodeId viewId, IOpcNodeInfo node)
        {
            return true;
        }

        protected void AddNode(IOpcNode node)
        {
            lock (_Nodes)
            {
                if (node != null && !_Nodes.Contains(node))
                {
                    _Nodes.Add(node);
                }
            }
        }

        protected void RemoveNode(IOpcNode node)
        {
            RemoveNode(SystemContext, node);
        }

        /// <summary>Takes the node out of the manager and off its parent.</summary>
        protected void RemoveNode(OpcContext context, IOpcNode node)
        {
            lock (_Nodes)
            {
                _Nodes.Remove(node);
            }

            node?.Parent?.RemoveChild(context, node);
        }

        public virtual void Dispose()
        {
            lock (_Nodes)
            {
                _Nodes.Clear();
            }
        }
    }

    public enum OpcServerState
    {
        Created,
        Starting,
        Started,
        Stopping,
        Stopped
    }

    public sealed class OpcServerStateChangedEventArgs : EventArgs
    {
        public OpcServerState OldState { get; }
        public OpcServerState NewState { get; }

        public OpcServerStateChangedEventArgs(OpcServerState oldState, OpcServerState newState)
        {
            OldState = oldState;
            NewState = newState;
        }
    }

    /// <summary>A client's identity; a null token stands for an anonymous client.</summary>
    public sealed class OpcIdentity
    {
        public string DisplayName { get; }
        public NetworkCredential Token { get; }

        public OpcIdentity(NetworkCredential token)
        {
            Token = token;
            DisplayName = token?.UserName ?? "Anonymous";
        }
    }

    public sealed class OpcSession
    {
        internal OpcSession(OpcIdentity identity)
        {
            Id = new OpcNodeId("ns=1;g=" + Guid.NewGuid());
            SuppliedIdentity = identity;
            UsedIdentity = identity;
        }

        public OpcNodeId Id { get; }
        public OpcIdentity SuppliedIdentity { get; }
        public OpcIdentity UsedIdentity { get; }
    }

    public sealed class OpcSessionEventArgs : EventArgs
    {
        public OpcSession Session { get; }

        public OpcSessionEventArgs(OpcSession session)
        {
            Session = session;
        }
    }

    public sealed class OpcServerDiagnostics
    {
        public long CurrentSessionCount { get; internal set; }
    }

    /// <summary>The users the server accepts, and whether anonymous clients are accepted.</summary>
    public sealed class OpcServerSecurity
    {
        private readonly Dictionary<string, string> _Users = new Dictionary<string, string>();

        public bool AllowAnonymous { get; set; } = true;

        public void AddUser(NetworkCredential credential)
        {
            _Users[credential.UserName] = credential.Password;
        }

        /// <summary>Returns the user name that the token stands for, or null when it is refused.</summary>
        public string Authenticate(NetworkCredential token)
        {
            if (token == null)
            {
                return AllowAnonymous ? "Anonymous" : null;
            }

            return _Users.TryGetValue(token.UserName ?? string.Empty, out string password) && password == token.Password
                ? token.UserName
                : null;
        }
    }

    public class OpcServer : IDisposable
    {
        private readonly List<OpcNodeManager> _NodeManagers;
        private readonly List<OpcSession> _Sessions = new List<OpcSession>();
        private readonly List<OpcEventNode> _ReportedEvents = new List<OpcEventNode>();

        public OpcServer(string address, params OpcNodeManager[] nodeManagers)
        {
            Address = address;
            _NodeManagers = nodeManagers.ToList();
            SystemContext = new OpcContext(ReportEvent);
        }

        public event EventHandler<OpcServerStateChangedEventArgs> StateChanged;
        public event EventHandler<OpcSessionEventArgs> SessionCreating;
        public event EventHandler<OpcSessionEventArgs> SessionCreated;
        public event EventHandler<OpcSessionEventArgs> SessionActivating;
        public event EventHandler<OpcSessionEventArgs> SessionActivated;
        public event EventHandler<OpcSessionEventArgs> SessionClosing;
        public event EventHandler<OpcSessionEventArgs> SessionClosed;

        public string Address { get; }
        public OpcServerState State { get; private set; } = OpcServerState.Created;
        public OpcContext SystemContext { get; }
        public OpcServerSecurity Security { get; } = new OpcServerSecurity();
        public OpcServerDiagnostics Diagnostics { get; } = new OpcServerDiagnostics();
        /// <summary>
        /// Both timeouts are only stored; sessions here close only through CloseSession or Stop,
        /// whereas Opc.UaFx closes a session that stays idle past its timeout.
        /// </summary>
        public TimeSpan MinimumSessionTimeout { get; set; }
        public TimeSpan MaximumSessionTimeout { get; set; }

        /// <summary>
        /// Copies of the events reported so far, in order: message, severity and source as they
        /// were when reported.
        /// </summary>
        public IReadOnlyList<OpcEventNode> ReportedEvents
        {
            get
            {
                lock (_ReportedEvents)
                {
                    return _ReportedEvents.ToList();
                }
            }
        }

        /// <summary>
        /// No endpoint is opened at Address here; Opc.UaFx starts listening for clients there.
        /// </summary>
        public void Start()
        {
            SetState(OpcServerState.Starting);
            foreach (OpcNodeManager nodeManager in _NodeManagers)
            {
                nodeManager.Initialize(this);
            }

            SetState(OpcServerState.Started);
        }

        public void Stop()
        {
            if (State != OpcServerState.Started)
            {
                return;
            }

            SetState(OpcServerState.Stopping);
            foreach (OpcSession session in _Sessions.ToList())
            {
                CloseSession(session);
            }

            SetState(OpcServerState.Stopped);
        }

        public void ReportEvent(OpcEventNode eventNode)
        {
            if (eventNode == null)
            {
                return;
            }

            var copy = new OpcEventNode(eventNode.Name)
            {
                EventId = eventNode.EventId,
                SourceNodeId = eventNode.SourceNodeId,
                SourceName = eventNode.SourceName,
                Time = eventNode.Time,
                ReceiveTime = eventNode.ReceiveTime,
                Message = eventNode.Message,
                Severity = eventNode.Severity
            };

            lock (_ReportedEvents)
            {
                _ReportedEvents.Add(copy);
            }
        }

        /// <summary>A client opens and activates a session with the given identity.</summary>
        public OpcSession OpenSession(OpcIdentity identity)
        {
            var session = new OpcSession(identity);
            var args = new OpcSessionEventArgs(session);

            SessionCreating?.Invoke(this, args);
            lock (_Sessions)
            {
                _Sessions.Add(session);
                Diagnostics.CurrentSessionCount = _Sessions.Count;
            }

            SessionCreated?.Invoke(this, args);
            SessionActivating?.Invoke(this, args);
            SessionActivated?.Invoke(this, args);
            return session;
        }

        public void CloseSession(OpcSession session)
        {
            var args = new OpcSessionEventArgs(session);
            SessionClosing?.Invoke(this, args);
            lock (_Sessions)
            {
                _Sessions.Remove(session);
                Diagnostics.CurrentSessionCount = _Sessions.Count;
            }

            SessionClosed?.Invoke(this, args);
        }

        public void Dispose()
        {
            Stop();
        }

        private void SetState(OpcServerState newState)
        {
            OpcServerState oldState = State;
            State = newState;
            StateChanged?.Invoke(this, new OpcServerStateChangedEventArgs(oldState, newState));
        }
    }
}
