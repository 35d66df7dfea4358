/*
 * Hosts an OPC UA server that shows each registered connection as a node under a shared root node,
 * and keeps a count of the client sessions that pass authentication. StartAsync must run first,
 * because it builds the node manager, the server, the session helper and the machine-event node
 * that the connection, path and event methods use; StopAsync takes them down again. Connection
 * nodes are kept by connection ID under one lock. A status map under a second lock holds the
 * client count and the static-mapping error flag. Session activation and closing update that count
 * and raise StatusChanged and OnConnectedClientsChanged, and the error flag is recomputed after
 * each mapping apply or removal of a node that had errors.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using Common.Util;
using Communication.Connection;
using Communication.Plugin;
using log4net;
using Opc.UaFx;
using Opc.UaFx.Server;
using Plugin.OPC.Server.Configuration;
using Plugin.OPC.Server.DataTypes;
using Plugin.OPC.Server.EventTypes;
using Plugin.OPC.Server.Manager;
using Plugin.OPC.Server.Nodes;
using Plugin.OPC.Server.Session;

namespace Plugin.OPC.Server {
    public sealed class OpcServerPlugin : IOpcServerPlugin, IDataExchangePlugin {
        public const string STATUS_KEY_NUM_OF_CLIENTS = "NUM_OF_CLIENTS";
        public const string STATUS_KEY_HAS_STATIC_NODE_MAPPING_ERRORS = "STATIC_NODE_ERROR";
        private const string ROOT_NODE_NAME = "Machines";
        private const string MACHINE_EVENTS_NODE_NAME = "MachineEvents";

        /// <summary>
        /// Static, so the SDK license is set at most once per process; if ThrowIfUnlicensed throws,
        /// the flag stays false and the next construction tries again.
        /// </summary>
        private static bool _IsLicensed;

        private readonly ILog _Logger = Logging.Logger.Default();
        private readonly OpcServerSettings _ServerSettings;
        private readonly Dictionary<string, object> _StatusMap;
        /// <summary>
        /// Keyed by connection ID and guarded by _ConnectionNodesLock; the node manager keeps its
        /// own list of the same nodes.
        /// </summary>
        private readonly Dictionary<string, OpcConnectionNode> _ConnectionNodes;
        private readonly object _StatusMapLock = new object();
        private readonly object _ConnectionNodesLock = new object();
        /// <summary>
        /// Names picked by GetNewConnectionNodeName but not yet registered with the node manager,
        /// guarded by _ConnectionNodesLock; AddConnectionAsync releases them in its finally block.
        /// </summary>
        private readonly HashSet<string> _ReservedNodeNames = new HashSet<string>();

        /// <summary>
        /// This field and the five after it are assigned only in StartAsync; StopAsync sets
        /// _SessionHelper, _MachineEventNode, _OpcServer and _NodeManager back to null.
        /// </summary>
        private ILanguageFileResolver _LanguageFileResolver;
        private IValueConversionUtil _ValueConversionUtil;
        private NodeManager _NodeManager;
        private OpcServer _OpcServer;
        private SessionHelper _SessionHelper;
        private MachineEventNode _MachineEventNode;


        /// <summary>
        /// Settings are checked before licensing, so null settings throw ArgumentNullException
        /// without touching the SDK; a failed license check makes construction throw.
        /// </summary>
        public OpcServerPlugin(SecureString licenseKey, OpcServerSettings settings) {
            _ServerSettings = settings ?? throw new ArgumentNullException(nameof(settings));

            SetSdkLicense(licenseKey);

            // The count is stored as the long 0L because ConnectedClients unboxes it with a (long)
            // cast, and a boxed int there would throw InvalidCastException.
            _StatusMap = new Dictionary<string, object> {
                [STATUS_KEY_NUM_OF_CLIENTS]                   = 0L,
                [STATUS_KEY_HAS_STATIC_NODE_MAPPING_ERRORS] = false
            };

            _ConnectionNodes = new Dictionary<string, OpcConnectionNode>();
        }


        public event EventHandler<ConnectedClientsChangedEventArgs> OnConnectedClientsChanged;
        /// <summary>
        /// Raised with true when any connection currently has NotFound static entries, after every
        /// apply attempt that gets past the ID check and after removing a node that had such
        /// errors.
        /// </summary>
        public event Action<bool> OnHasStaticConfigurationErrorsChanged;


        /// <summary>
        /// Gets the number of currently connected OPC clients.
        /// </summary>
        public long ConnectedClients => (long)GetStatusValue(STATUS_KEY_NUM_OF_CLIENTS);

        public bool HasStaticNodeConfigurationError => (bool)GetStatusValue(STATUS_KEY_HAS_STATIC_NODE_MAPPING_ERRORS);


        public bool TryGetConnectionNodePath(IBoilerConnection connection, bool doAddStaticNodesPath, out string path) {
            if (connection == null) {
                path = null;
                return false;
            }

            string connId         = connection.ConnectionInfo.ConnectionId;
            OpcConnectionNode node = _NodeManager.GetConnectionNodes().FirstOrDefault(x => x.ConnectionId == connId);

            if (node == null) {
                path = null;
                return false;
            }

            string nodeName = node.Name.Value;

            path = Util.PathUtil.GetConnectionUrl(_ServerSettings.AddressSettings, nodeName, doAddStaticNodesPath);
            return true;
        }

        /// <summary>
        /// Returns false for an empty ID, a missing node or any exception. The finally block also
        /// runs after the missing-node return, but not after the empty-ID return, which comes
        /// before the try.
        /// </summary>
        public async Task<bool> ApplyMappingConfigurationAsync(string connectionId, StaticNodesConfiguration configuration) {
            if (string.IsNullOrEmpty(connectionId)) {
                _Logger.Error("Passed a null or empty connection ID!");
                return false;
            }

            try {
                OpcConnectionNode node = _NodeManager.GetConnectionNodes().FirstOrDefault(x => x.ConnectionId == connectionId);

                if (node == null) {
                    _Logger.Error("[OpcServerPlugin.ApplyMappingConfigurationAsync] No matching connection node found.");
                    return false;
                }

                await node.ApplyMappingConfigurationAsync(configuration).ConfigureAwait(false);

                return true;
            } catch (Exception e) {
                _Logger.Error("[OpcServerPlugin.ApplyMappingConfigurationAsync] Failed to apply configuration.", e);
                return false;
            } finally {
                // Recomputed over all connections, not just this one, so the event reports the
                // overall state.
                bool hasConfigError = GetStaticConfigurationErrorConnectionIds().Any();
                OnHasStaticConfigurationErrorsChanged?.Invoke(hasConfigError);
            }
        }

        /// <summary>
        /// A connection counts only if its last result has at least one NotFound entry; nodes with
        /// no result yet are skipped. The list is built under the lock and returned as a snapshot.
        /// </summary>
        public IReadOnlyList<string> GetStaticConfigurationErrorConnectionIds() {
            lock (_ConnectionNodesLock) {
                return _ConnectionNodes.Values
                                       .Where(x => {
                                           StaticNodeConfigurationResult results = x.LastStaticNodeConfigurationResult;
                                           if (results == null) {
                                               return false;
                                           }

                                           return results.GetStaticConfigEntries(StaticNodeConfigurationResult.ConfigStatus.NotFound).Any();
                                       })
                                       .Select(x => x.ConnectionId)
                                       .ToList();
            }
        }

        /// <summary>
        /// The node manager is created before the server that takes it, and session handlers are
        /// subscribed before Start so early sessions are seen. _SessionHelper and the event node
        /// are assigned after Start, and the handlers accept a null helper in that window.
        /// </summary>
        public Task StartAsync(ILanguageFileResolver languageFileResolver, IValueConversionUtil valueConversionUtil) {
            _Logger.Info($"[OpcServerPlugin] StartAsync");

            _LanguageFileResolver = languageFileResolver;
            _ValueConversionUtil  = valueConversionUtil;

            _NodeManager = new NodeManager(ROOT_NODE_NAME);
            _OpcServer   = new OpcServer(Util.PathUtil.GetBaseUrl(_ServerSettings.AddressSettings), _NodeManager);

            // With a user name set, only that user is let in; without, clients connect anonymously.
            var credentials = _ServerSettings.Credentials;
            // With a user name set, anonymous access is turned off and only that user is added.
            if (!string.IsNullOrEmpty(credentials?.UserName)) {
                _OpcServer.Security.AllowAnonymous = false;
                _OpcServer.Security.AddUser(credentials);
            }

            // Both session-timeout bounds come from millisecond settings.
            _OpcServer.MinimumSessionTimeout = TimeSpan.FromMilliseconds(_ServerSettings.SessionTimeoutMinMs);
            _OpcServer.MaximumSessionTimeout = TimeSpan.FromMilliseconds(_ServerSettings.SessionTimeoutMaxMs);

            _OpcServer.StateChanged += OnServerStateChanged;
            SubscribeSessionEvents(_OpcServer, true);
            _OpcServer.Start();

            _SessionHelper    = new SessionHelper(_OpcServer);
            _MachineEventNode = InitMachineEventNode(_NodeManager.GetRootNode());

            return Task.CompletedTask;
        }

        /// <summary>
        /// Connection nodes are removed first, so their MachineRemoved events still reach the event
        /// node; the event node, session helper, server and node manager follow.
        /// </summary>
        public Task StopAsync(bool doForce = false) {
            _Logger.Info($"[OpcServerPlugin] StopAsync");

            lock (_ConnectionNodesLock) {
                // Each failure is logged and the loop goes on to the remaining nodes; the
                // dictionary is cleared only after the loop, because removing entries while
                // enumerating would throw.
                foreach ((string connId, OpcConnectionNode conn) in _ConnectionNodes) {
                    try {
                        RemoveOpcConnectionNode(conn);
                    } catch (Exception e) {
                        _Logger.Error("[OpcServerPlugin.StopAsync] Failed to cleanup connection node.", e);
                    }
                }

                _ConnectionNodes.Clear();
            }

            if (_MachineEventNode != null) {
                _MachineEventNode.Parent?.RemoveNotifier(_OpcServer.SystemContext, _MachineEventNode);
                _NodeManager.RemoveOpcNode(_MachineEventNode);
                _MachineEventNode = null;
            }

            _SessionHelper = null;

            if (_OpcServer != null) {
                // Session handlers are detached before Stop, but StateChanged stays attached until
                // after it, so the Stopping transition still resets the client count.
                SubscribeSessionEvents(_OpcServer, false);

                _OpcServer.Stop();
                _OpcServer.StateChanged -= OnServerStateChanged;
                _OpcServer.SafeDispose(nameof(StopAsync));
                _OpcServer = null;
            }

            if (_NodeManager != null) {
                _NodeManager.SafeDispose(nameof(StopAsync));
                _NodeManager = null;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// The node name is reserved first, then the node is built, initialized with
        /// ReportMachineEvent as its callback and registered. If initialization throws, the
        /// exception propagates, the reservation is still released, and the node never enters
        /// _ConnectionNodes.
        /// </summary>
        public async Task AddConnectionAsync(IBoilerConnection connection) {
            string nodeName = GetNewConnectionNodeName(connection);

            OpcConnectionNode connectionNode;
            try {
                connectionNode = new OpcConnectionNode(_NodeManager.GetRootNode(), connection, nodeName, _LanguageFileResolver, _ValueConversionUtil, _OpcServer.SystemContext, _NodeManager);
                connectionNode.OnErrorLogReportedLocally += OnErrorLogReportedByConnection;

                await connectionNode.InitializeAsync(ReportMachineEvent).ConfigureAwait(false);
                _NodeManager.AddConnectionNode(connectionNode);
            } finally {
                lock (_ConnectionNodesLock) {
                    _ReservedNodeNames.Remove(nodeName);
                }
            }
            // Attaching the node as a notifier of the root lets its events propagate upward;
            // ApplyChanges then publishes the new node.
            _NodeManager.GetRootNode().AddNotifier(_OpcServer.SystemContext, connectionNode);
            connectionNode.ApplyChanges(_OpcServer.SystemContext, true);

            OpcConnectionNode oldNode;
            lock (_ConnectionNodesLock) {
                // An existing entry with the same connection ID is replaced and then removed from
                // the server outside the lock.
                _ConnectionNodes.TryGetValue(connection.ConnectionInfo.ConnectionId, out oldNode);
                _ConnectionNodes[connection.ConnectionInfo.ConnectionId] = connectionNode;
            }

            // When a connection ID is added again, the old node reports MachineRemoved and is torn
            // down before the new node reports MachineAdded.
            if (oldNode != null && !ReferenceEquals(oldNode, connectionNode)) {
                RemoveOpcConnectionNode(oldNode);
            }

            ReportMachineEvent(connectionNode, MachineEventCode.MachineAdded);
        }

        /// <summary>
        /// A null ID is ignored, and an unknown ID leaves conn null, which RemoveOpcConnectionNode
        /// also ignores.
        /// </summary>
        public Task RemoveConnectionAsync(string connectionId) {
            if (connectionId == null) {
                return Task.CompletedTask;
            }

            OpcConnectionNode conn;
            lock (_ConnectionNodesLock) {
                _ConnectionNodes.Remove(connectionId, out conn);
            }

            RemoveOpcConnectionNode(conn);

            return Task.CompletedTask;
        }


        /// <summary>
        /// The payload is a (key, value) tuple using the STATUS_KEY constants; it is raised outside
        /// the status lock.
        /// </summary>
        public event EventHandler<(string Key, object Value)> StatusChanged;


        /// <summary>
        /// Reads under the status lock and throws KeyNotFoundException for a null, empty or unknown
        /// key; the known keys are the two STATUS_KEY constants set in the constructor.
        /// </summary>
        public object GetStatusValue(string key) {
            if (string.IsNullOrEmpty(key)) {
                throw new KeyNotFoundException("Invalid key (null or empty).");
            }

            lock (_StatusMapLock) {
                if (_StatusMap.TryGetValue(key, out object value)) {
                    return value;
                }
            }

            throw new KeyNotFoundException($"No status value for key '{key}' found!");
        }


        private void SetSdkLicense(SecureString licenseKey) {
            if (_IsLicensed) {
                return;
            }

            // Expiry and evaluation mode are only logged; ThrowIfUnlicensed alone decides whether
            // construction fails.
            Licenser.LicenseKey = licenseKey.ToPlainString();
            ILicenseInfo licenseInfo = Licenser.LicenseInfo;

            if (licenseInfo.IsExpired) {
                _Logger.Fatal("The OPA UA SDK license is expired!");
            }

            if (licenseInfo.IsEvaluation) {
                _Logger.Fatal("The OPA UA SDK license is in evaluation mode!");
            }

            Licenser.ThrowIfUnlicensed();

            _IsLicensed = true;
        }

        /// <summary>
        /// On Stopping, the count is forced to 0, because StopAsync has already detached the
        /// session handlers that would otherwise lower it. Both events fire only if the count was
        /// not already 0, so no repeated zero notice is sent.
        /// </summary>
        private void OnServerStateChanged(object sender, OpcServerStateChangedEventArgs e) {
            Logging.Logger.Default().Info($"[{nameof(OpcServerPlugin)}.{nameof(OpcServer.StateChanged)}] {e.OldState} -> {e.NewState}");

            if (e.NewState == OpcServerState.Stopping) {
                // Keep the state bag up-to-date.
                long oldClientCount;
                lock (_StatusMapLock) {
                    oldClientCount = (long)_StatusMap[STATUS_KEY_NUM_OF_CLIENTS];
                    _StatusMap[STATUS_KEY_NUM_OF_CLIENTS] = 0L;
                }

                if (oldClientCount != 0) {
                    StatusChanged?.Invoke(this, (STATUS_KEY_NUM_OF_CLIENTS, 0L));
                    OnConnectedClientsChanged?.Invoke(this, new ConnectedClientsChangedEventArgs(0, ConnectedClientsChangedEventArgs.Trigger.Disconnect));
                }
            }
        }

        /// <summary>
        /// Detaching first makes repeated calls with true leave exactly one subscription per event;
        /// removing a handler that is not attached does nothing.
        /// </summary>
        private void SubscribeSessionEvents(OpcServer opcServer, bool doSubscribe) {
            // First, unsubscribe.
            opcServer.SessionCreating     -= OnSessionCreating;
            opcServer.SessionCreated      -= OnSessionCreated;
            opcServer.SessionActivating   -= OnSessionActivating;
            opcServer.SessionActivated    -= OnSessionActivated;
            opcServer.SessionClosing      -= OnSessionClosing;
            opcServer.SessionClosed       -= OnSessionClosed;

            // Resubscribe again, if desired.
            if (doSubscribe) {
                opcServer.SessionCreating   += OnSessionCreating;
                opcServer.SessionCreated    += OnSessionCreated;
                opcServer.SessionActivating += OnSessionActivating;
                opcServer.SessionActivated  += OnSessionActivated;
                opcServer.SessionClosing    += OnSessionClosing;
                opcServer.SessionClosed     += OnSessionClosed;
            }
        }

        private void OnSessionCreating(object sender, EventArgs e) {
            // Logged as "authenticated count (server's total count)", e.g. "2 (3)".
            var log = $"{_SessionHelper?.SessionsCount} ({_SessionHelper?.TotalSessionsCount})";
            _Logger.Debug($"[{nameof(OpcServerPlugin)}.{nameof(OnSessionCreating)}]: Sessions={log}");
        }

        private void OnSessionCreated(object sender, OpcSessionEventArgs e) {
            OpcSession session = e.Session;

            var log = $"{_SessionHelper?.SessionsCount} ({_SessionHelper?.TotalSessionsCount})";
            _Logger.Info($"[{nameof(OpcServerPlugin)}.{nameof(OnSessionCreated)}]: ID='{session.Id}', Sessions={log}");
        }

        private void OnSessionActivating(object sender, EventArgs e) {
            var log = $"{_SessionHelper?.SessionsCount} ({_SessionHelper?.TotalSessionsCount})";
            _Logger.Debug($"[{nameof(OpcServerPlugin)}.{nameof(OnSessionActivating)}]: Sessions={log}");
        }

        private void OnSessionActivated(object sender, OpcSessionEventArgs e) {
            OpcSession    session       = e.Session;
            SessionHelper sessionHelper = _SessionHelper;

            // A session that fails authentication is never added, so it does not count and its
            // later closing is treated as unauthenticated. With no helper, authentication is
            // skipped and the count is reported as 0.
            if (sessionHelper != null && !sessionHelper.TrySessionAuthenticate(session, out var user)) {
                _Logger.Warn($"[{nameof(OpcServerPlugin)}.{nameof(OnSessionActivated)}]: Failed to authenticate: User={user}, ID='{session.Id}'");
                return;
            }

            // Sessions are keyed by ID, so activating the same session again does not raise the
            // count, although both events still fire.
            sessionHelper?.AddSession(session);

            long   sessions = sessionHelper?.SessionsCount ?? 0;
            string log      = $"{sessions} ({sessionHelper?.TotalSessionsCount})";
            _Logger.Info($"[{nameof(OpcServerPlugin)}.{nameof(OnSessionActivated)}]: ID='{session.Id}', Sessions={log}");

            // Keep the state bag up-to-date.
            lock (_StatusMapLock) {
                _StatusMap[STATUS_KEY_NUM_OF_CLIENTS] = sessions;
            }

            StatusChanged?.Invoke(this, (STATUS_KEY_NUM_OF_CLIENTS, sessions));
            OnConnectedClientsChanged?.Invoke(this, new ConnectedClientsChangedEventArgs(sessions, ConnectedClientsChangedEventArgs.Trigger.Connect));
        }

        private void OnSessionClosing(object sender, OpcSessionEventArgs e) {
            OpcSession session = e.Session;
            // Only sessions added on activation lower the count; others return here without
            // raising events.
            if (_SessionHelper?.TryRemoveSession(session) != true) {
                _Logger.Debug($"[{nameof(OpcServerPlugin)}.{nameof(OnSessionClosing)}]: Session was unauthenticated. ID='{session.Id}'");
                return;
            }

            long   sessions = _SessionHelper?.SessionsCount ?? 0;
            string log      = $"{sessions} ({_SessionHelper?.TotalSessionsCount})";
            _Logger.Info($"[{nameof(OpcServerPlugin)}.{nameof(OnSessionClosing)}]: ID='{session.Id}', Sessions={log}");

            // Keep the state bag up-to-date.
            lock (_StatusMapLock) {
                _StatusMap[STATUS_KEY_NUM_OF_CLIENTS] = sessions;
            }

            StatusChanged?.Invoke(this, (STATUS_KEY_NUM_OF_CLIENTS, sessions));
            OnConnectedClientsChanged?.Invoke(this, new ConnectedClientsChangedEventArgs(sessions, ConnectedClientsChangedEventArgs.Trigger.Disconnect));
        }

        private void OnSessionClosed(object sender, EventArgs e) {
            var log = $"{_SessionHelper?.SessionsCount} ({_SessionHelper?.TotalSessionsCount})";
            _Logger.Debug($"[{nameof(OpcServerPlugin)}.{nameof(OnSessionClosed)}]: Sessions={log}");
        }

        /// <summary>
        /// Synchronized locks this instance and the chosen name stays reserved until the node is
        /// registered, so two concurrent adds cannot both pick the same free name.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private string GetNewConnectionNodeName(IBoilerConnection connection) {
            string nodeName = Util.PathUtil.GetConnectionNodeName(connection);

            // Make sure, an existing node with that name doesn't exist yet. Append increasing counter otherwise.
            var existingNodeNames = _NodeManager.GetConnectionNodes().Select(x => x.Name.Value).ToList();
            lock (_ConnectionNodesLock) {
                existingNodeNames.AddRange(_ReservedNodeNames);
            }
            var counter           = 1;

            // Names are tried as the plain ID, then "ID (1)", "ID (2)" and so on until one is
            // free. The check uses the sanitized name, as it is stored; truncated long names can
            // still collide.
            while (existingNodeNames.Contains(Util.PathUtil.FixInvalidCharacters(nodeName, true))) {
                // For example, if "000000042" is taken, counter 1 gives "000000042 (1)", then
                // counter becomes 2 for the next try if that is taken as well.
                nodeName = Util.PathUtil.GetConnectionNodeName(connection, counter);
                counter++;
            }

            nodeName = Util.PathUtil.FixInvalidCharacters(nodeName, true);
            lock (_ConnectionNodesLock) {
                _ReservedNodeNames.Add(nodeName);
            }

            return nodeName;
        }

        private void OnErrorLogReportedByConnection(ErrorLogEventNode eventNode) {
            // Forwards a connection's error-log event to the server; the null check covers calls
            // after StopAsync has cleared the server.
            _OpcServer?.ReportEvent(eventNode);
        }

        /// <summary>
        /// MachineRemoved is reported while the node is still attached. The error state is captured
        /// before teardown, and teardown runs in this order: unhook the handler, deinitialize,
        /// publish the changes, detach from the root, unregister.
        /// </summary>
        private void RemoveOpcConnectionNode(OpcConnectionNode connectionNode) {
            if (connectionNode == null) {
                return;
            }

            ReportMachineEvent(connectionNode, MachineEventCode.MachineRemoved);

            bool hadStaticConfigError = connectionNode.LastStaticNodeConfigurationResult != null && connectionNode.LastStaticNodeConfigurationResult.GetStaticConfigEntries(StaticNodeConfigurationResult.ConfigStatus.NotFound).Any();

            connectionNode.OnErrorLogReportedLocally -= OnErrorLogReportedByConnection;
            connectionNode.Deinitialize();
            connectionNode.ApplyChanges(_OpcServer.SystemContext, true);
            _NodeManager.GetRootNode().RemoveNotifier(_OpcServer.SystemContext, connectionNode);
            _NodeManager.RemoveConnectionNode(connectionNode);

            // If removed connection had static config issues, make sure, that remaining don't have any anymore.
            if (hadStaticConfigError) {
                bool hasConfigError = GetStaticConfigurationErrorConnectionIds().Any();
                OnHasStaticConfigurationErrorsChanged?.Invoke(hasConfigError);
            }
        }

        private MachineEventNode InitMachineEventNode(IOpcNode parent) {
            // The machine-event node hangs off the root as a notifier, so its events reach clients
            // subscribed at the root.
            var eventNode = new MachineEventNode(parent, MACHINE_EVENTS_NODE_NAME);
            parent.AddNotifier(_OpcServer.SystemContext, eventNode);
            return eventNode;
        }

        private void ReportMachineEvent(OpcConnectionNode sender, MachineEventCode eventCode) {
            // The field is copied to a local so that StopAsync setting it to null cannot happen
            // between the check and the use.
            MachineEventNode eventNode = _MachineEventNode;
            if (eventNode == null) {
                Logging.Logger.Default().Error($"[{nameof(OpcServerPlugin)}.{nameof(ReportMachineEvent)}] Event node was null.");
                return;
            }

            var    sourceName = sender.Name.ToString();
            var    machineEvent  = new MachineEvent(sourceName, eventCode, DateTime.UtcNow);
            eventNode.ReportEvent(machineEvent, sender, _OpcServer?.SystemContext);
        }
    }
}
