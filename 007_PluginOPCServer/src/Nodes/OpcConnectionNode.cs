/*
 * Publishes one boiler connection as an OPC UA folder. InitializeAsync fetches the connection's
 * components and builds variable nodes under a "Components" folder, status value nodes, a block of
 * reserved static nodes and an error-log event node, then subscribes to value updates. Updates
 * arriving through OnValuesReceived are routed by _NodesMap, which maps each value ID to every
 * node showing it, and are converted into an OPC value, data type and status code. Connection
 * status changes and visibility changes rewrite node statuses and subscriptions. A components
 * change rebuilds the whole tree and reapplies the stored static mapping. InitializeAsync has to
 * run first, because only SetupStaticOpcNodes creates the static-nodes root that the status, clear
 * and reset code walks.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Values;
using Communication.Common.Client;
using Communication.Common.Data.Collections;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using Communication.Common.Values.Service;
using Communication.Plugin;
using Logging;
using Opc.UaFx;
using Plugin.OPC.Server.Configuration;
using Plugin.OPC.Server.DataTypes;
using Plugin.OPC.Server.EventTypes;
using Plugin.OPC.Server.Manager;
using Communication.Common.Caching;
using Communication.Connection;
using Common.Util;
using DayTimeSchedule = Plugin.OPC.Server.DataTypes.DayTimeSchedule;
using Digital = Plugin.OPC.Server.DataTypes.Digital;
using ModuleConfiguration = Plugin.OPC.Server.DataTypes.ModuleConfiguration;
using ValueMode = Plugin.OPC.Server.DataTypes.ValueMode;

namespace Plugin.OPC.Server.Nodes
{
    /// <summary>
    /// Registered with the connection's data service as a value observer, so the data service
    /// delivers value batches to OnValuesReceived; this node also handles connection, user,
    /// configuration and error-log events for the same connection.
    /// </summary>
    internal class OpcConnectionNode : OpcFolderNode, IValueObserver
    {
        private const string NODE_NAME_COMPONENTS = "Components";

        private const string NODE_NAME_ERROR_LOGS_EVENT = "ErrorLogReceived";


        private readonly IPluginNodeManager _PluginNodeManager;

        private readonly OpcContext _OpcContext;

        private readonly IBoilerConnection _Connection;

        private readonly IValueConversionUtil _ValueConversionUtil;


        private readonly ILanguageFileResolver _LanguageFileResolver;

        private readonly ConnectionCacheKey _CacheKey;

        /// <summary>
        /// Maps a value descriptor Id to every variable node that shows that value, because one
        /// value can appear several times, for example in the component tree and in a static mapped
        /// node. Descriptors of category StaticValue are never added. Any access must hold
        /// _NodesMapLock.
        /// </summary>
        private readonly Dictionary<string, List<OpcVariableNode>> _NodesMap;

        private readonly object _NodesMapLock = new();

        private readonly object _StaticNodesRootLock = new();

        /// <summary>
        /// Assigned only by SetupStaticOpcNodes and read under _StaticNodesRootLock. Its children
        /// are expected to be OpcStaticMappedValueNode instances, because the reset and apply code
        /// casts them to that type.
        /// </summary>
        private IOpcNode _StaticNodesRoot;

        /// <summary>
        /// Set once by Deinitialize. After that, OnValuesReceived and UpdateOpcNodeValue drop every
        /// update, so late callbacks cannot write values into nodes that were cleared.
        /// </summary>
        private bool _IsDeinitialized;

        /// <summary>
        /// A clone of the last non-null configuration. HandleConfigurationChangedAsync reapplies it
        /// after a rebuild, so mappings survive a components change.
        /// </summary>
        private StaticNodesConfiguration _StaticNodesConfiguration;

        /// <summary>
        /// Set by InitializeAsync and cleared by Deinitialize. It is invoked only when a non-empty
        /// static configuration has been applied.
        /// </summary>
        private ReportMachineEvent _ReportDelegate;


        /// <summary>
        /// Raised after each error log entry has been written into ErrorLogReceivedEventNode and
        /// reported. The argument is the same shared node each time, so its properties describe
        /// only the latest entry.
        /// </summary>
        public event Action<ErrorLogEventNode> OnErrorLogReportedLocally;


        /// <summary>
        /// A single event node is reused for all error logs. ReportErrorLogEvent overwrites its
        /// properties for each entry before reporting it.
        /// </summary>
        public ErrorLogEventNode ErrorLogReceivedEventNode { get; }

        public OpcFolderNode ComponentRootNode { get; }

        public string ConnectionId => _Connection.ConnectionInfo.ConnectionId;

        /// <summary>
        /// Holds the outcome of the most recent ApplyMappingConfigurationAsync call. A null
        /// configuration stores an empty result here.
        /// </summary>
        public StaticNodeConfigurationResult LastStaticNodeConfigurationResult { get; private set; }


        /// <summary>
        /// The base constructor has already run with the arguments when these checks execute. The
        /// child nodes are created here, so ComponentRootNode and the event node exist before
        /// InitializeAsync.
        /// </summary>
        public OpcConnectionNode(
            IOpcNode parent,
            IBoilerConnection connection,
            string nodeName,
            ILanguageFileResolver langFileResolver,
            IValueConversionUtil valueConversionUtil,
            OpcContext opcContext,
            IPluginNodeManager nodeManager
        ) : base(parent, nodeName)
        {
            if (parent == null)
            {
                throw new ArgumentNullException(nameof(parent));
            }

            if (string.IsNullOrEmpty(nodeName))
            {
                throw new ArgumentException("Connection name cannot be null or empty!", nameof(nodeName));
            }

            _ValueConversionUtil = valueConversionUtil ?? throw new ArgumentNullException(nameof(valueConversionUtil));
            _LanguageFileResolver = langFileResolver ?? throw new ArgumentNullException(nameof(langFileResolver));
            _Connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _OpcContext = opcContext ?? throw new ArgumentNullException(nameof(opcContext));
            _PluginNodeManager = nodeManager ?? throw new ArgumentNullException(nameof(nodeManager));

            // NOTE Always use the name from the ConnectionInfo, as it can deviate from the passed one!
            // The ConnectionId will just always be the right one in an event based system
            _CacheKey = _Connection.ConnectionInfo.CacheKey;

            ComponentRootNode = new OpcFolderNode(this, NODE_NAME_COMPONENTS);

            // SourceName is set to this node's symbolic name, so every reported error log event
            // names this connection as its source.
            ErrorLogReceivedEventNode = new ErrorLogEventNode(this, NODE_NAME_ERROR_LOGS_EVENT)
            {
                SourceName = SymbolicName
            };

            // The map starts empty. AddToValueNodesMap fills it while GenerateOpcNodeTree builds
            // the tree, and ApplyStaticNodesConfiguration adds static nodes to it.
            _NodesMap = new Dictionary<string, List<OpcVariableNode>>();
        }

        /// <summary>
        /// The order of the steps matters. The static root is created before
        /// OnConnectionStatusChanged, because UpdateAllNodesStatus walks it. The tree is built
        /// before UpdateNodeVisibilities, because the visibility pass ends by registering the value
        /// subscriptions. Event handlers are attached only after the tree exists.
        /// </summary>
        public async Task InitializeAsync(ReportMachineEvent reportDelegate)
        {
            _ReportDelegate = reportDelegate;

            var components = await GetComponentsAsync().ConfigureAwait(false);

            // Creates _StaticNodesRoot. Without this call, the status update at the end of
            // initialization would have no static root to walk.
            SetupStaticOpcNodes();

            var statusValueDescriptors = GetStatusValueDescriptors();

            GenerateOpcNodeTree(components, statusValueDescriptors);
            UpdateNodeVisibilities();

            var status = _Connection.StatusInfo.CurrentConnectionStatus;
            // Applies the current connection status once, as if a change event had arrived. Every
            // mapped and static node then has a status before the first value update.
            OnConnectionStatusChanged(this, new(status, -1f, _Connection.ConnectionInfo.ConnectionId));

            SubscribeUserAndConfigurationChanges(true);
            SubscribeErrorLogs(true);

            // Reports the error logs that already exist, one event per entry. An unsuccessful
            // response is skipped without logging.
            var errorLogsResponse = await _Connection.GetErrorLogsAsync(new GetErrorLogsRequest());

            if (errorLogsResponse.WasSuccessful)
            {
                foreach (var errorLog in errorLogsResponse.ErrorLogs)
                {
                    ReportErrorLogEvent(errorLog);
                }
            }
        }

        /// <summary>
        /// The flag is set first, so value callbacks that run during teardown return early.
        /// Handlers and the observer are then removed, and every mapped and static node is left
        /// with a null value and BadOutOfService.
        /// </summary>
        public void Deinitialize()
        {
            _IsDeinitialized = true;
            _ReportDelegate = null;
            SubscribeUserAndConfigurationChanges(false);
            SubscribeErrorLogs(false);
            _Connection.DataService.UnregisterObserver(this);
            ClearAllValues();
        }

        /// <summary>
        /// With a null configuration, all static nodes are reset and an empty result is returned.
        /// Otherwise the configuration is applied, a clone is stored for later rebuilds, and the
        /// current values of the applied entries are fetched, so mapped static nodes show data at
        /// once instead of waiting for the next change.
        /// </summary>
        public async Task<StaticNodeConfigurationResult> ApplyMappingConfigurationAsync(
            StaticNodesConfiguration configuration
        )
        {
            if (configuration == null)
            {
                _StaticNodesConfiguration = null;
                ResetStaticOpcNodes();
                LastStaticNodeConfigurationResult = new StaticNodeConfigurationResult();

                return new StaticNodeConfigurationResult();
            }

            var result = ApplyStaticNodesConfiguration(configuration);
            Logger.Default().Debug($"[OpcConnectionNode.ApplyStaticNodesConfiguration]:\n{result.ToShortString()}");

            LastStaticNodeConfigurationResult = result;
            _StaticNodesConfiguration = configuration.Clone();

            // Only entries with status Applied are fetched. NotFound, Invalid and
            // DuplicatePosition entries have no node to fill. The list may contain the same ID
            // twice when two positions map one value.
            var valueIdsToGet = result.GetStaticConfigEntries(StaticNodeConfigurationResult.ConfigStatus.Applied)
                .Select(x => x.AssignedValueId).ToList();

            if (valueIdsToGet.Count == 0)
            {
                return result;
            }

            var request = new GetValuesRequest(valueIdsToGet);
            var response = await _Connection.GetValuesAsync(request).ConfigureAwait(false);

            if (!response.WasSuccessful || response.Values?.Count == 0)
            {
                return result;
            }

            // The fetched values go through the same OnValuesReceived path as pushed updates, so
            // conversion and status rules are identical. The notify mode is left at its default.
            var args = new ValueChangedEventArgs(
                _Connection.ConnectionInfo.ConnectionId,
                response.Values,
                default(IValueDataService.NotifyMode),
                response.TimeStamp
            );
            OnValuesReceived(this, args);

            return result;
        }

        /// <summary>
        /// Removes every node of every list, including static mapped nodes that
        /// ApplyStaticNodesConfiguration added, from this node and from the plugin node manager,
        /// then empties the map.
        /// </summary>
        public void DeleteChildrenNodes()
        {
            lock (_NodesMapLock)
            {
                if (_NodesMap == null)
                {
                    return;
                }

                foreach (var node in _NodesMap.SelectMany(x => x.Value))
                {
                    RemoveChild(_OpcContext, node);
                    _PluginNodeManager.RemoveOpcNode(node);
                }

                _NodesMap.Clear();
            }
        }

        /// <summary>
        /// A lazy iterator that yields from zero to two descriptors: the plant status, then the
        /// boiler status, each only when present. A null StatusInfo yields nothing.
        /// </summary>
        private IEnumerable<IValueDescriptor> GetStatusValueDescriptors()
        {
            var statusInfo = _Connection.StatusInfo;
            var boilerPlantStatusValueDescriptor = statusInfo?.BoilerPlantStatusValue;
            var boilerStatusValueDescriptor = statusInfo?.BoilerStatusValue;

            if (boilerPlantStatusValueDescriptor != null)
            {
                yield return boilerPlantStatusValueDescriptor;
            }

            if (boilerStatusValueDescriptor != null)
            {
                yield return boilerStatusValueDescriptor;
            }
        }

        /// <summary>
        /// A failed request is logged and gives an empty list, so the caller builds a tree without
        /// components instead of throwing.
        /// </summary>
        private async Task<IReadOnlyCollection<Component>> GetComponentsAsync()
        {
            var request = new GetComponentsRequest();
            var response = await _Connection.GetComponentsAsync(request).ConfigureAwait(false);

            if (!response.WasSuccessful)
            {
                Logger.Default().Fatal("Failed to fetch components for new OPC connection node.");

                return new List<Component>(0);
            }

            return response.Components;
        }

        /// <summary>
        /// Rebuilds the component tree from scratch. The old instance nodes under ComponentRootNode
        /// and the old mapped nodes are removed first, then new nodes are created and mapped, and
        /// the changes are applied once at the end.
        /// </summary>
        private void GenerateOpcNodeTree(
            IEnumerable<Component> components,
            IEnumerable<IValueDescriptor> statusValueDescriptors
        )
        {
            // NOTE Manually remove this instance so that Data.Children is empty again. It is wasting memory and there
            // is no way to distinct between the static nodes and the component nodes
            // Yes, we could store a reference to them, but a lot of useful memory would be wasted.
            var existingComponentChildNodes = ComponentRootNode.Children(_OpcContext).ToList();

            // Only OpcInstanceNode children are removed from the component root; children of other
            // types stay.
            foreach (var child in existingComponentChildNodes)
            {
                if (child is OpcInstanceNode siblingNode)
                {
                    ComponentRootNode.RemoveChild(_OpcContext, siblingNode);
                }
            }

            DeleteChildrenNodes();

            var factory = new OpcNodeFactory(_LanguageFileResolver, _CacheKey, _ValueConversionUtil);

            foreach (var component in components)
            {
                var componentNode = factory.CreateOpcNode(component, ComponentRootNode);
                // isComponentRoot is true because the component node already exists. The root of
                // component.Values is then not turned into a second node, and its children attach
                // directly under componentNode.
                AttachOpcNodesRecursive(componentNode, component.Values, factory, true);

                if (component.Status != null)
                {
                    // The component status node is placed under the component node. Only variable
                    // nodes are mapped and start out as BadWaitingForInitialData.
                    if (factory.CreateOpcNode(
                        component.Status,
                        componentNode
                    ) is OpcVariableNode statusNode)
                    {
                        // Status code OPC_BAD_WAITING_FOR_INITIAL_DATA initializing value
                        statusNode.Status.Update(OpcStatusCode.BadWaitingForInitialData);

                        AddToValueNodesMap(statusNode);
                    }
                }
            }

            if (statusValueDescriptors != null)
            {
                foreach (var statusValueDescriptor in statusValueDescriptors)
                {
                    // Connection-level status nodes sit directly under this node, not under the
                    // Components folder.
                    var node = factory.CreateOpcNode(statusValueDescriptor, this);

                    if (node is OpcVariableNode variableNode)
                    {
                        // Status code OPC_BAD_WAITING_FOR_INITIAL_DATA initializing value
                        variableNode.Status.Update(OpcStatusCode.BadWaitingForInitialData);
                        AddToValueNodesMap(variableNode);
                    }
                }
            }

            // Spare list and dictionary capacity is released once the map has been filled.
            TrimNodesMapExcess();

            ApplyChanges(_OpcContext, true);
        }

        /// <summary>
        /// Walks the descriptor tree depth-first. A null tree stops the walk. When the factory
        /// returns null for a descriptor, that descriptor and its whole subtree get no nodes. Each
        /// variable node created is mapped and starts as BadWaitingForInitialData.
        /// </summary>
        private void AttachOpcNodesRecursive(
            IOpcNode parent,
            IReadOnlyTreeNode<IValueDescriptor> tree,
            OpcNodeFactory factory,
            bool isComponentRoot = false
        )
        {
            if (tree == null)
            {
                return;
            }

            if (!isComponentRoot)
            {
                var node = factory.CreateOpcNode(tree.Value, parent);

                if (node == null)
                {
                    return;
                }

                if (node is OpcVariableNode variableNode)
                {
                    // Status code OPC_BAD_WAITING_FOR_INITIAL_DATA initializing value
                    variableNode.Status.Update(OpcStatusCode.BadWaitingForInitialData);
                    AddToValueNodesMap(variableNode);
                }

                // Day-schedule child nodes created by the factory under a node are mapped too, so
                // value updates for them reach each day node separately.
                foreach (var childInfo in node.Children())
                {
                    if (childInfo is OpcDataVariableNode<DayTimeSchedule> childNode)
                    {
                        // Status code OPC_BAD_WAITING_FOR_INITIAL_DATA initializing value
                        childNode.Status.Update(OpcStatusCode.BadWaitingForInitialData);
                        AddToValueNodesMap(childNode);
                    }
                }

                // Descendants of the descriptor attach under the node just created instead of
                // under the original parent.
                parent = node;
            }

            foreach (var child in tree.Children)
            {
                AttachOpcNodesRecursive(parent, child, factory);
            }
        }

        /// <summary>
        /// Throws if the node's Tag is not an OpcNodeMetaInfo. StaticValue descriptors are skipped,
        /// so they never receive updates or subscriptions. Nothing stops duplicates: the same node
        /// added twice would be updated twice per value.
        /// </summary>
        private void AddToValueNodesMap(OpcVariableNode node)
        {
            if (node.Tag is not OpcNodeMetaInfo metaInfo)
            {
                throw new ArgumentException("You need to provide a proper OPC-node tag!");
            }

            if (metaInfo.ValueDescriptor.ValueCategory == ValueCategory.StaticValue)
            {
                return;
            }

            var key = metaInfo.ValueDescriptor.Id;

            lock (_NodesMapLock)
            {
                if (!_NodesMap.TryGetValue(key, out var list))
                {
                    list = new List<OpcVariableNode>();
                    _NodesMap[key] = list;
                }

                list.Add(node);
            }
        }

        /// <summary>
        /// Runs under the lock because a value batch may be iterating the map at the same time.
        /// </summary>
        private void TrimNodesMapExcess()
        {
            lock (_NodesMapLock)
            {
                foreach (var (_, list) in _NodesMap)
                {
                    list.TrimExcess();
                }

                _NodesMap.TrimExcess();
            }
        }

        /// <summary>
        /// The handlers are always removed first, so repeated calls with true never attach them
        /// twice, and false only removes them.
        /// </summary>
        private void SubscribeUserAndConfigurationChanges(bool doSubscribe)
        {
            _Connection.OnUserChanged -= OnUserOrComponentVisibilitiesChanged;
            _Connection.OnConfigurationChanged -= OnComponentsConfigurationChanged;

            if (doSubscribe)
            {
                _Connection.OnUserChanged += OnUserOrComponentVisibilitiesChanged;
                _Connection.OnConfigurationChanged += OnComponentsConfigurationChanged;
            }
        }

        /// <summary>
        /// The visibility pass runs on the thread pool, so the thread that raised the event is not
        /// blocked. Exceptions are caught and logged, since no caller awaits the task.
        /// </summary>
        private void OnUserOrComponentVisibilitiesChanged(string connectionId)
        {
            Task.Run(() =>
            {
                try
                {
                    UpdateNodeVisibilities();
                }
                catch (Exception e)
                {
                    Logger.Default().Error("Failed to update OPC node tree after user or configuration change.", e);
                }
            });
        }

        /// <summary>
        /// ComponentsChanging and ComponentsChangingAborted cause no action, because only the final
        /// ComponentsChanged triggers a rebuild. Any other reason is logged and throws
        /// NotSupportedException on the thread that raised the event.
        /// </summary>
        private void OnComponentsConfigurationChanged(object sender, ConfigurationChangedEventArgs e)
        {
            switch (e.Reason)
            {
                case EventReason.VisibilityChanged:
                    OnUserOrComponentVisibilitiesChanged(e.ConnectionId);
                    break;
                case EventReason.ComponentsChanged:
                    // The rebuild runs in the background and is not awaited. Exceptions are only
                    // logged, so a failed rebuild leaves whatever tree state it reached.
                    Task.Run(async () =>
                    {
                        try
                        {
                            await HandleConfigurationChangedAsync().ConfigureAwait(false);
                        }
                        catch (Exception exception)
                        {
                            Logger.Default().Error(
                                "[OpcConditionNode.HandleConfigurationChangedAsync] An exception occurred.",
                                exception
                            );
                        }
                    });
                    break;
                case EventReason.ComponentsChanging:
                case EventReason.ComponentsChangingAborted:
                    break;
                default:
                    Logger.Default().Fatal(
                        $"[{nameof(OpcConnectionNode)}.{nameof(OnComponentsConfigurationChanged)}] Config change type '{e.Reason}' not implemented!"
                    );
                    throw new NotSupportedException($"Config change type '{e.Reason}' not implemented!");
            }
        }

        /// <summary>
        /// Rebuilds everything, then reapplies the stored static configuration. The visibility pass
        /// runs before the mapping is applied, so static nodes are linked to nodes whose IsVisible
        /// flag is already current.
        /// </summary>
        private async Task HandleConfigurationChangedAsync()
        {
            Logger.Default().Info("[OpcConditionNode.HandleConfigurationChangedAsync]");

            // We always just regenerate it as we don't get enough information about what exactly did change
            var components = await GetComponentsAsync().ConfigureAwait(false);
            var statusValueDescriptors = GetStatusValueDescriptors();

            GenerateOpcNodeTree(components, statusValueDescriptors);
            UpdateNodeVisibilities();

            // The static nodes are reset before reapplying, so mappings that point to nodes which
            // no longer exist are cleared. A null stored configuration resets them again and
            // records an empty result.
            ResetStaticOpcNodes();
            await ApplyMappingConfigurationAsync(_StaticNodesConfiguration);
        }

        /// <summary>
        /// Visits the component nodes directly and also every direct child of this node, which
        /// covers the status nodes and the static root. A walk stops at any node without an
        /// OpcNodeMetaInfo tag, so reaching the component root's children directly keeps component
        /// nodes covered either way. The subscriptions are refreshed last because they depend on
        /// the IsVisible flags set here.
        /// </summary>
        private void UpdateNodeVisibilities()
        {
            foreach (var node in ComponentRootNode.Children(_OpcContext))
            {
                UpdateNodeVisibilitiesRecursive(node);
            }

            foreach (var node in Children(_OpcContext))
            {
                UpdateNodeVisibilitiesRecursive(node);
            }

            ApplyChanges(_OpcContext, true);

            UpdateValueSubscriptions();
        }

        /// <summary>
        /// A node is visible when it is not forced invisible and the connection reports its value
        /// as visible. A hidden node forces all of its descendants hidden. A StaticValue node also
        /// needs at least one visible child; for example, a visible group whose two children are
        /// both hidden ends up hidden. The result is returned so the parent can apply the same
        /// rule.
        /// </summary>
        private bool UpdateNodeVisibilitiesRecursive(IOpcNode node, bool doForceInvisible = false)
        {
            // Nodes without meta info count as invisible, and their subtree is not visited.
            if (node.Tag is not OpcNodeMetaInfo metaInfo)
            {
                return false;
            }

            var isVisible = !doForceInvisible && _Connection.IsValueVisible(metaInfo.ValueDescriptor);

            var atLeastOneChildVisible = false;

            var isStaticNode = metaInfo.ValueDescriptor.ValueCategory == ValueCategory.StaticValue;

            foreach (var child in node.Children(_OpcContext))
            {
                if (UpdateNodeVisibilitiesRecursive(child, !isVisible))
                {
                    atLeastOneChildVisible = true;
                }
            }

            var result = isVisible && (atLeastOneChildVisible || !isStaticNode);
            metaInfo.IsVisible = result;

            if (node is OpcVariableNode variableNode)
            {
                // A node that becomes visible keeps its old value but is marked uncertain until
                // fresh data arrives. Without a value, it is marked as waiting for initial data.
                if (result)
                {
                    variableNode.Status.Update((variableNode.Value != null)
                        ? OpcStatusCode.UncertainLastUsableValue
                        : OpcStatusCode.BadWaitingForInitialData);
                }
                else
                {
                    // Hidden nodes lose their value, so a value from before the change is never
                    // served while the node is hidden.
                    variableNode.Value = null;

                    // Status code OPC_BAD_OUT_OF_SERVICE clearing value
                    variableNode.Status.Update(OpcStatusCode.BadOutOfService);
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the list of value IDs to subscribe to from the map, then re-registers this
        /// observer with the new IDs. The observer is unregistered first, so Register never sees it
        /// twice.
        /// </summary>
        private void UpdateValueSubscriptions()
        {
            List<string> newAppValueIds;

            lock (_NodesMapLock)
            {
                // From each list, only the first visible node contributes IDs: its descriptor Id
                // plus its ReferencedValueIds. A list whose first visible node has no descriptor
                // contributes nothing. The IDs are deduplicated across lists.
                newAppValueIds = _NodesMap.SelectMany(x =>
                    {
                        foreach (var variableNode in x.Value)
                        {
                            if (variableNode.Tag is not OpcNodeMetaInfo metaInfo || !metaInfo.IsVisible)
                            {
                                continue;
                            }

                            var descriptor = metaInfo.ValueDescriptor;

                            if (descriptor == null)
                            {
                                return Enumerable.Empty<string>();
                            }

                            return descriptor.Id.Yield().Concat(descriptor.ReferencedValueIds);
                        }

                        return Enumerable.Empty<string>();
                    }
                ).Distinct().ToList();
            }

            var dataService = _Connection.DataService;

            dataService.UnregisterObserver(this);
            dataService.Register(this);
            dataService.UpdateSubscriptionAdd(this, newAppValueIds);
        }

        /// <summary>
        /// Called while OnValuesReceived holds _NodesMapLock. The checks run in a fixed order:
        /// teardown, missing node, hidden node, missing descriptor, null value. Only after those
        /// does the value get converted. Hidden nodes return before any write, so they keep their
        /// cleared value and BadOutOfService.
        /// </summary>
        private void UpdateOpcNodeValue(OpcVariableNode opcNode, IValue value)
        {
            if (_IsDeinitialized)
            {
                return;
            }

            if (opcNode == null)
            {
                Logger.Default().Error("[UpdateOpcNodeValue] Node was null.");

                return;
            }

            // A direct cast. A Tag of another type throws InvalidCastException.
            var metaInfo = (OpcNodeMetaInfo)opcNode.Tag;

            if (!metaInfo.IsVisible)
            {
                return;
            }

            var doForceFloat = metaInfo.DoForceFloat;
            var valueDescriptor = metaInfo.ValueDescriptor;

            if (valueDescriptor == null)
            {
                opcNode.Value = null;

                // Status code OPC_BAD_OUT_OF_SERVICE no descriptor
                opcNode.Status.Update(OpcStatusCode.BadOutOfService);

                return;
            }

            if (value == null)
            {
                opcNode.Value = null;

                // Status code OPC_BAD_NO_DATA no data value
                opcNode.Status.Update(OpcStatusCode.BadNoData);

                return;
            }

            OpcStatusCode status;

            // With DoForceFloat set, any value that can be converted to a number is published as a
            // Float, whatever its descriptor type. For example, an integer 42 becomes 42f with
            // DataType Float.
            if (doForceFloat)
            {
                double f = default;

                if (_ValueConversionUtil.TryConvertToNumericValue(value, out f))
                {
                    opcNode.Value = Convert.ToSingle(f);
                    opcNode.DataType = OpcDataType.Float;
                    status = OpcStatusCode.Good;
                }
                else
                {
                    opcNode.Value = null;
                    status = OpcStatusCode.BadInternalError;
                    Logger.Default().Error($"[{nameof(OpcConnectionNode)}.{nameof(UpdateOpcNodeValue)}] Could not update OPC node ({opcNode.Id}) because value ({value}) is not float compatible.");
                }
            }
            else
            {
                // Chooses the conversion by descriptor type, not by the runtime value type. Each
                // setter then checks which value classes it accepts.
                switch (valueDescriptor.DescriptorType)
                {
                    case DescriptorType.IntValue:
                    case DescriptorType.AnalogOutput:
                        status = SetIntValue(opcNode, value);
                        break;
                    case DescriptorType.Boolean:
                        status = SetBooleanValue(opcNode, value);
                        break;
                    case DescriptorType.ManualOperation:
                    case DescriptorType.Digital:
                        status = SetDigitalValue(opcNode, value);
                        break;
                    case DescriptorType.FloatValue:
                        status = SetFloatValue(opcNode, value);
                        break;
                    case DescriptorType.ModuleConfiguration:
                        status = SetModuleConfigurationValue(opcNode, value);
                        break;
                    case DescriptorType.StringValue:
                    case DescriptorType.StringSelection:
                    case DescriptorType.IntStringPair:
                        status = SetStringValue(opcNode, valueDescriptor, value);
                        break;
                    case DescriptorType.TimeSchedule:
                        status = SetTimeScheduleValue(opcNode, valueDescriptor, value, metaInfo as OpcNodeMetaInfoTimeSchedule);
                        break;
                    case DescriptorType.PointOfTime:
                        status = SetPointOfTimeValue(opcNode, value);
                        break;
                    case DescriptorType.DateTime:
                        status = SetDateTimeValue(opcNode, value);
                        break;
                    default:
                        Logger.Default().Error($"[{nameof(OpcConnectionNode)}.{nameof(UpdateOpcNodeValue)}] Descriptor type '{valueDescriptor.DescriptorType}' not supported!");
                        opcNode.Value = null;
                        status = OpcStatusCode.BadInternalError;

                        break;
                }
            }


            // The returned status is always written. Good also copies the value's timestamp.
            // BadInternalError is logged and clears the value. Any other status, such as the
            // uncertain result from SetStringValue, keeps the previous value and timestamp.
            opcNode.Status.Update(status);

            if (status == OpcStatusCode.Good)
            {
                opcNode.Timestamp = value.Timestamp;
            }
            else if (status == OpcStatusCode.BadInternalError)
            {
                Logger.Default().Error($"[{nameof(OpcConnectionNode)}.{nameof(UpdateOpcNodeValue)}] Could not update OPC node ({opcNode.Id}) with value ({value}).");
                opcNode.Value = null;
            }
        }

        /// <summary>
        /// The numeric value is narrowed from double to single, so precision beyond float range is
        /// lost. On failure the node value is left untouched and UpdateOpcNodeValue clears it.
        /// </summary>
        private OpcStatusCode SetFloatValue(OpcVariableNode opcNode, IValue value)
        {
            double f = default;

            if (_ValueConversionUtil.TryConvertToNumericValue(value, out f))
            {
                opcNode.Value = Convert.ToSingle(f);
                opcNode.DataType = OpcDataType.Float;

                // Status code OK
                return OpcStatusCode.Good;
            }

            // Status code BAD_INTERNAL_ERROR could not convert value
            return OpcStatusCode.BadInternalError;
        }

        /// <summary>
        /// For IntValue, the declared integer type decides the conversion. For example, UInt32T
        /// with raw value 7 becomes a UInt32 7 with DataType UInt32. A raw value outside the target
        /// range, such as -1 for UInt32T, makes Convert throw OverflowException. An unknown type
        /// keeps the raw value with DataType Unknown.
        /// </summary>
        private OpcStatusCode SetIntValue(OpcVariableNode opcNode, IValue value)
        {
            if (value is IntValue integerValue)
            {
                // The Int64T case keeps the raw value, while its data type is reported as
                // Int64.
                opcNode.Value = integerValue.Type switch
                {
                    IntValue.IntType.UInt32T => Convert.ToUInt32(integerValue.Value),
                    IntValue.IntType.Int32T => Convert.ToInt32(integerValue.Value),
                    IntValue.IntType.UInt64T => Convert.ToUInt64(integerValue.Value),
                    _ => integerValue.Value
                };
                opcNode.DataType = integerValue.Type switch
                {
                    IntValue.IntType.UInt32T => OpcDataType.UInt32,
                    IntValue.IntType.Int32T => OpcDataType.Int32,
                    IntValue.IntType.UInt64T => OpcDataType.UInt64,
                    IntValue.IntType.Int64T => OpcDataType.Int64,
                    _ => OpcDataType.Unknown
                };

                // Status code OK
                return OpcStatusCode.Good;
            }

            // Analog outputs are published with their raw value and an Unknown data type.
            if (value is AnalogOutputValue analogOutputValue)
            {
                opcNode.Value = analogOutputValue.Value;
                opcNode.DataType = OpcDataType.Unknown;

                // Status code OK
                return OpcStatusCode.Good;
            }

            // In Manual mode the manual value is used, otherwise the measured one. Convert.ToInt32
            // rounds to the nearest even integer, so 2.5 becomes 2 and 3.5 becomes 4.
            if (value is ManualFloatValue manualFloatValue)
            {
                Logger.Default().Warn($"Unexpected OPC node type (int, {value.GetType().Name}). Conversion to int.");

                opcNode.Value = Convert.ToInt32(manualFloatValue.Mode == Communication.Common.Values.ValueMode.Manual
                    ? manualFloatValue.ManualValue
                    : manualFloatValue.Value);
                opcNode.DataType = OpcDataType.Unknown;

                // Status code OK expected incompatible type
                return OpcStatusCode.Good;
            }

            // The same even rounding applies here. The data type is Unknown because the float no
            // longer matches the node's declared integer type.
            if (value is FloatValue floatValue)
            {
                Logger.Default().Warn($"Unexpected OPC node type (int, {value.GetType().Name}). Conversion to int.");

                opcNode.Value = Convert.ToInt32(floatValue.Value);
                opcNode.DataType = OpcDataType.Unknown;

                // Status code OK expected incompatible type
                return OpcStatusCode.Good;
            }

            // Booleans map to 1 for true and 0 for false.
            if (value is BooleanValue boolValue)
            {
                opcNode.Value = boolValue.Value ? 1 : 0;
                opcNode.DataType = OpcDataType.Unknown;

                // Status code OK expected incompatible type
                return OpcStatusCode.Good;
            }

            // Status code BAD_INTERNAL_ERROR could not convert value
            return OpcStatusCode.BadInternalError;
        }

        /// <summary>
        /// The text comes from the conversion utility, which receives the descriptor and the
        /// connection cache key along with the value. A result of "---" is treated as having no
        /// usable text: the node keeps its previous value and is marked UncertainLastUsableValue.
        /// </summary>
        private OpcStatusCode SetStringValue(OpcVariableNode opcNode, IValueDescriptor valueDescriptor, IValue value)
        {
            var valueAndDescriptor = new ValueAndDescriptor(valueDescriptor, _CacheKey, value);
            var s = _ValueConversionUtil.ToString(ref valueAndDescriptor);

            if (s == "---")
            {
                // Status code OPC_UNCERTAIN_LAST_USABLE_VALUE
                return OpcStatusCode.UncertainLastUsableValue;
            }

            opcNode.Value = s;
            opcNode.DataType = OpcDataType.String;

            // Status code OK
            return OpcStatusCode.Good;
        }

        /// <summary>
        /// Every accepted value becomes a Digital structure made of a state and a mode.
        /// DigitalValue carries its own mode, a manual operation is always Manual, and a plain
        /// boolean gets Unknown. Modes outside Automatic and Manual map to Unknown.
        /// </summary>
        private OpcStatusCode SetDigitalValue(OpcVariableNode opcNode, IValue value)
        {
            if (value is DigitalValue digitalValue)
            {
                opcNode.Value = new Digital(
                    digitalValue.Value.Item1,
                    digitalValue.Value.Item2 switch
                    {
                        Communication.Common.Values.ValueMode.Automatic => Plugin.OPC.Server.DataTypes.ValueMode.Automatic,
                        Communication.Common.Values.ValueMode.Manual => Plugin.OPC.Server.DataTypes.ValueMode.Manual,
                        _ => Plugin.OPC.Server.DataTypes.ValueMode.Unknown
                    }
                );
                opcNode.DataType = OpcDataType.Structure;

                // Status code OK
                return OpcStatusCode.Good;
            }

            if (value is ManualOperationValue manualOperationValue)
            {
                opcNode.Value = new Digital(manualOperationValue.Value, Plugin.OPC.Server.DataTypes.ValueMode.Manual);
                opcNode.DataType = OpcDataType.Structure;

                // Status code OK
                return OpcStatusCode.Good;
            }

            if (value is BooleanValue booleanValue)
            {
                opcNode.Value = new Digital(booleanValue.Value, Plugin.OPC.Server.DataTypes.ValueMode.Unknown);
                opcNode.DataType = OpcDataType.Structure;

                // Status code OK
                return OpcStatusCode.Good;
            }

            // Status code BAD_INTERNAL_ERROR could not convert value
            return OpcStatusCode.BadInternalError;
        }

        /// <summary>
        /// The conversion utility decides which value kinds count as boolean. When it fails, the
        /// node value is left untouched and the caller clears it.
        /// </summary>
        private OpcStatusCode SetBooleanValue(OpcVariableNode opcNode, IValue value)
        {
            bool b = default;

            if (_ValueConversionUtil.TryConvertToBooleanValue(value, out b))
            {
                opcNode.Value = b;
                opcNode.DataType = OpcDataType.Boolean;

                // Status code OK
                return OpcStatusCode.Good;
            }

            // Status code BAD_INTERNAL_ERROR could not convert value
            return OpcStatusCode.BadInternalError;
        }

        /// <summary>
        /// The two tuple items are copied into the OPC ModuleConfiguration structure in order.
        /// Other value classes give BadInternalError.
        /// </summary>
        private OpcStatusCode SetModuleConfigurationValue(OpcVariableNode opcNode, IValue value)
        {
            if (value is ModuleConfigurationValue moduleConfigurationValue)
            {
                opcNode.Value = new ModuleConfiguration(
                    moduleConfigurationValue.Value.Item1,
                    moduleConfigurationValue.Value.Item2
                );
                opcNode.DataType = OpcDataType.Structure;

                // Status code OK
                return OpcStatusCode.Good;
            }

            return OpcStatusCode.BadInternalError;
        }

        /// <summary>
        /// Each schedule node shows one day, given by TargetDay in its meta info, and receives only
        /// that day's frames. The meta info, the descriptor and the value must all be of the time
        /// schedule kinds, otherwise the result is BadInternalError.
        /// </summary>
        private OpcStatusCode SetTimeScheduleValue(
            OpcVariableNode opcNode,
            IValueDescriptor valueDescriptor,
            IValue value,
            OpcNodeMetaInfoTimeSchedule timeScheduleMetaInfo
        )
        {
            if (timeScheduleMetaInfo == null)
            {
                Logger.Default().Fatal($"[{nameof(OpcConnectionNode)}.{nameof(SetTimeScheduleValue)}] Cannot update time schedule. Invalid meta info!");

                return OpcStatusCode.BadInternalError;
            }

            if (valueDescriptor is not TimeScheduleValueDescriptor)
            {
                Logger.Default().Fatal($"[{nameof(OpcConnectionNode)}.{nameof(SetTimeScheduleValue)}] Cannot update time schedule. Invalid descriptor ({valueDescriptor?.GetType().Name})!");

                return OpcStatusCode.BadInternalError;
            }

            if (value is not TimeScheduleValue timeScheduleValue)
            {
                return OpcStatusCode.BadInternalError;
            }

            var day = timeScheduleMetaInfo.TargetDay;

            // In the legacy layout each day has its own time window. The incoming value's Id must
            // equal that day's WindowId, so a value meant for another day is rejected instead of
            // overwriting this day. Only enabled frames are kept, each as start and end minutes.
            if (valueDescriptor is TimeScheduleValueDescriptorLegacy descriptorLegacy)
            {
                var timeWindow =
                    descriptorLegacy.TimeWindows.FirstOrDefault(x => x.Day == day);

                if (timeWindow?.WindowId != value.Id)
                {
                    Logger.Default().Fatal($"[{nameof(OpcConnectionNode)}.{nameof(SetTimeScheduleValue)}] Received value of another time schedule day for OPC node!");

                    return OpcStatusCode.BadInternalError;
                }

                var frames = timeScheduleValue.Value
                    .Select(x => (TimeFrameLegacy)x)
                    .Where(x => x.IsEnabled)
                    .Select(x => new TimeScheduleFrame(x.StartTotalMinutes, x.EndTotalMinutes))
                    .ToArray();

                opcNode.Value = new DayTimeSchedule(frames);
                opcNode.DataType = OpcDataType.Structure;
            }
            else
            {
                // In the current layout, the frames that affect the target day are kept, and
                // GetFrameForDay supplies each frame's start and end minutes for that day.
                var frames = timeScheduleValue.Value
                    .Select(x => (TimeFrame)x)
                    .Where(x => x.DoesAffectDay(day))
                    .Select(
                        x =>
                        {
                            var (startMin, endMin) = x.GetFrameForDay(day);

                            return new TimeScheduleFrame(startMin, endMin);
                        }
                    )
                    .ToArray();

                opcNode.Value = new DayTimeSchedule(frames);
                opcNode.DataType = OpcDataType.Structure;
            }

            return OpcStatusCode.Good;
        }

        /// <summary>
        /// Accepts a PointOfTimeValue as total minutes. An IntValue is accepted only from 0 to 1440
        /// inclusive: 90 becomes PointOfTime.FromTotalMinutes(90), while 1500 clears the value and
        /// gives BadInternalError.
        /// </summary>
        private OpcStatusCode SetPointOfTimeValue(OpcVariableNode opcNode, IValue value)
        {
            if (value is PointOfTimeValue pointOfTimeValue)
            {
                opcNode.Value = PointOfTime.FromTotalMinutes(pointOfTimeValue.Value);
                opcNode.DataType = OpcDataType.Structure;

                // Status code OK
                return OpcStatusCode.Good;
            }

            // NOTE Only supported if value in range of 00:00 to 24:00
            if (value is IntValue intValue && intValue.Value is >= 0 and <= 24 * 60)
            {
                opcNode.Value = PointOfTime.FromTotalMinutes((int)intValue.Value);
                opcNode.DataType = OpcDataType.Structure;

                // Status code OK
                return OpcStatusCode.Good;
            }

            opcNode.Value = null;
            return OpcStatusCode.BadInternalError;
        }

        /// <summary>
        /// The offset is dropped: the DateTimeOffset is converted to its UTC DateTime before
        /// publishing.
        /// </summary>
        private OpcStatusCode SetDateTimeValue(OpcVariableNode opcNode, IValue value)
        {
            if (value is DateTimeValue dateTimeValue)
            {
                opcNode.Value = dateTimeValue.Value.UtcDateTime;
                opcNode.DataType = OpcDataType.DateTime;

                // Status code OK
                return OpcStatusCode.Good;
            }

            return OpcStatusCode.BadInternalError;
        }


        /// <summary>
        /// Rewrites statuses without changing values, except for hidden mapped nodes, which are
        /// cleared to BadOutOfService. Every other node gets hasValueStatus when it holds a value
        /// and hasNoValueStatus when it does not. Nodes whose Tag is not meta info are treated as
        /// visible.
        /// </summary>
        private void UpdateAllNodesStatus(OpcStatusCode hasValueStatus, OpcStatusCode hasNoValueStatus)
        {
            lock (_NodesMapLock)
            {
                foreach (var node in _NodesMap.SelectMany(x => x.Value))
                {
                    if (node.Tag is OpcNodeMetaInfo metaInfo && !metaInfo.IsVisible)
                    {
                        node.Value = null;

                        // Status code OPC_BAD_OUT_OF_SERVICE clearing value
                        node.Status.Update(OpcStatusCode.BadOutOfService);
                    }
                    else
                    {
                        node.Status.Update((node.Value == null) ? hasNoValueStatus : hasValueStatus);
                    }
                }
            }

            // Static nodes without a descriptor are unmapped and marked BadOutOfService, but their
            // value is not cleared here. Static nodes that are also in the map receive the same
            // status twice.
            lock (_StaticNodesRootLock)
            {
                foreach (var child in _StaticNodesRoot.Children())
                {
                    if (child is not OpcVariableNode variable)
                    {
                        continue;
                    }

                    if (variable.Tag is OpcNodeMetaInfo metaInfo)
                    {
                        if (metaInfo.ValueDescriptor == null)
                        {
                            // Status code OPC_BAD_OUT_OF_SERVICE no descriptor
                            variable.Status.Update(OpcStatusCode.BadOutOfService);

                            continue;
                        }
                    }

                    variable.Status.Update((variable.Value == null) ? hasNoValueStatus : hasValueStatus);
                }
            }

            ApplyChanges(_OpcContext, true);
        }

        /// <summary>
        /// Used by Deinitialize. Every mapped and static variable node ends with a null value and
        /// BadOutOfService, and the changes are applied in one call.
        /// </summary>
        private void ClearAllValues()
        {
            lock (_NodesMapLock)
            {
                foreach (var node in _NodesMap.SelectMany(x => x.Value))
                {
                    node.Value = null;

                    // Status code OPC_BAD_OUT_OF_SERVICE clearing value
                    node.Status.Update(OpcStatusCode.BadOutOfService);
                }
            }

            lock (_StaticNodesRootLock)
            {
                foreach (var child in _StaticNodesRoot.Children())
                {
                    if (child is OpcVariableNode variable)
                    {
                        variable.Value = null;

                        // Status code OPC_BAD_OUT_OF_SERVICE clearing value
                        variable.Status.Update(OpcStatusCode.BadOutOfService);
                    }
                }
            }

            ApplyChanges(_OpcContext, true);
        }


        /// <summary>
        /// Attaches or detaches the handler according to the flag. Unlike
        /// SubscribeUserAndConfigurationChanges, it does not remove the handler before adding it.
        /// </summary>
        private void SubscribeErrorLogs(bool doSubscribe)
        {
            if (doSubscribe)
            {
                _Connection.OnErrorLogReceived += ConnectionOnErrorLogReceived;
            }
            else
            {
                _Connection.OnErrorLogReceived -= ConnectionOnErrorLogReceived;
            }
        }

        private void ConnectionOnErrorLogReceived(object sender, NewErrorLogEventArgs newErrorLogEventArgs)
        {
            ReportErrorLogEvent(newErrorLogEventArgs?.Entry);
        }

        /// <summary>
        /// Synchronized takes a lock on this instance. The initial error logs and live events
        /// cannot interleave while they overwrite and report the single shared event node. A null
        /// entry is ignored.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void ReportErrorLogEvent(ErrorLogEntry errorLogEntry)
        {
            if (errorLogEntry == null)
            {
                return;
            }

            ErrorLogReceivedEventNode.UpdateProperties(errorLogEntry);
            ErrorLogReceivedEventNode.ReportEventFrom(_OpcContext, this);
            OnErrorLogReportedLocally?.Invoke(ErrorLogReceivedEventNode);
        }


        /// <summary>
        /// Creates the reserved static nodes under this node, STATIC_RESERVED_VALUES_PER_CONNECTION
        /// of them, and stores their root under the lock. The reset loop in
        /// ApplyStaticNodesConfiguration checks positions 1 through that count.
        /// </summary>
        private void SetupStaticOpcNodes()
        {
            var factory = new OpcNodeFactory(_LanguageFileResolver, _CacheKey, _ValueConversionUtil);
            var staticNodesRoot = factory.CreateStaticNodes("staticValues", "value", IOpcServerPlugin.STATIC_RESERVED_VALUES_PER_CONNECTION, this);

            lock (_StaticNodesRootLock)
            {
                _StaticNodesRoot = staticNodesRoot;
            }

            ApplyChanges(_OpcContext, true);
        }

        /// <summary>
        /// The static nodes are removed from the map first, so they stop receiving value updates.
        /// The children are copied under the lock and reset outside it. Every child must be an
        /// OpcStaticMappedValueNode, otherwise Cast throws.
        /// </summary>
        private void ResetStaticOpcNodes()
        {
            RemoveStaticNodesFromNodesMap();

            OpcStaticMappedValueNode[] nodes;
            IOpcNode staticNodesRoot;
            lock (_StaticNodesRootLock)
            {
                nodes = _StaticNodesRoot.Children().Cast<OpcStaticMappedValueNode>().ToArray();
                staticNodesRoot = _StaticNodesRoot;
            }

            foreach (var node in nodes)
            {
                node.Reset();
            }

            staticNodesRoot.ApplyChanges(_OpcContext, true);
        }

        /// <summary>
        /// Iterates each list backwards, so RemoveAt does not shift entries that have not been
        /// checked yet. Empty lists stay in the map.
        /// </summary>
        private void RemoveStaticNodesFromNodesMap()
        {
            lock (_NodesMapLock)
            {
                foreach (var list in _NodesMap.Values)
                {
                    for (var x = list.Count - 1; x >= 0; x--)
                    {
                        if (list[x] is OpcStaticMappedValueNode)
                        {
                            list.RemoveAt(x);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Entries with a blank value ID are recorded as Invalid and dropped first. If none remain,
        /// every static node is reset. Otherwise each entry claims its position once, is linked to
        /// the first compatible node for its value ID, and is added to the map so it receives
        /// updates. Positions that no entry claimed are reset, and the report delegate is invoked.
        /// </summary>
        private StaticNodeConfigurationResult ApplyStaticNodesConfiguration(StaticNodesConfiguration configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            var result = new StaticNodeConfigurationResult();
            RemoveStaticNodesFromNodesMap();

            var configurationEntries = configuration.GetNodesConfigurations().ToList();

            // The loop runs backwards so removals don't skip entries. As a result, Invalid entries
            // are recorded in reverse configuration order.
            for (var i = configurationEntries.Count - 1; i >= 0; i--)
            {
                var entry = configurationEntries[i];

                if (string.IsNullOrWhiteSpace(entry.AssignedValueId))
                {
                    result.AddStaticConfigEntry(entry, StaticNodeConfigurationResult.ConfigStatus.Invalid);
                    configurationEntries.RemoveAt(i);
                }
            }

            // The empty case returns before the report delegate, so no StaticNodesUpdated event is
            // raised for it.
            if (configurationEntries.Count == 0)
            {
                ResetStaticOpcNodes();

                return result;
            }

            Dictionary<int, OpcStaticMappedValueNode> staticNodesDictionary;

            lock (_StaticNodesRootLock)
            {
                // Static nodes are indexed by Position. Two children with the same position would
                // make ToDictionary throw ArgumentException.
                staticNodesDictionary = _StaticNodesRoot.Children().Cast<OpcStaticMappedValueNode>()
                    .ToDictionary(x => x.Position, x => x);
            }

            var processedPositions = new HashSet<int>();

            for (var i = 0; i < configurationEntries.Count; i++)
            {
                var entry = configurationEntries[i];

                // The first entry for a position wins. For entries at positions 3, 3 and 7, the
                // second entry at 3 is recorded as DuplicatePosition and the first mapping stays.
                if (processedPositions.Contains(entry.AssignedPosition))
                {
                    result.AddStaticConfigEntry(entry, StaticNodeConfigurationResult.ConfigStatus.DuplicatePosition);

                    continue;
                }

                // The position is marked as processed even when the entry later proves Invalid or
                // NotFound, so the final reset loop skips it. The NotFound branch resets the node
                // itself.
                processedPositions.Add(entry.AssignedPosition);

                if (!staticNodesDictionary.TryGetValue(entry.AssignedPosition, out var staticOpcNode))
                {
                    Logger.Default().Error($"[{nameof(OpcConnectionNode)}.{nameof(ApplyStaticNodesConfiguration)}] No matching static node found for the given position: {entry.AssignedPosition}");
                    
                    result.AddStaticConfigEntry(entry, StaticNodeConfigurationResult.ConfigStatus.Invalid);

                    continue;
                }

                OpcVariableNode opcNode = null;

                lock (_NodesMapLock)
                {
                    if (_NodesMap.TryGetValue(entry.AssignedValueId, out var list))
                    {
                        // Only the first node in the list whose descriptor passes the
                        // compatibility check is used as the mapping source.
                        opcNode = list?.FirstOrDefault(x =>
                            StaticNodesConfiguration.IsCompatible((x.Tag as OpcNodeMetaInfo)?.ValueDescriptor));
                    }
                }

                if (opcNode == null)
                {
                    Logger.Default().Warn($"[{nameof(OpcConnectionNode)}.{nameof(ApplyStaticNodesConfiguration)}] No matching node found for the given value ID: {entry.AssignedValueId}");

                    staticOpcNode.Reset();
                    result.AddStaticConfigEntry(entry, StaticNodeConfigurationResult.ConfigStatus.NotFound);
                }
                else
                {
                    staticOpcNode.ApplyAssignment(entry, opcNode);

                    result.AddStaticConfigEntry(entry, StaticNodeConfigurationResult.ConfigStatus.Applied);

                    lock (_NodesMapLock)
                    {
                        // The static node is mapped under its own ValueId, and only when the map
                        // already has a list for that ID. Otherwise it is linked but receives no
                        // value updates.
                        if (_NodesMap.TryGetValue(staticOpcNode.ValueId, out var list))
                        {
                            list.Add(staticOpcNode);
                        }
                    }
                }
            }

            // Positions that no remaining entry claimed are reset, so mappings from an earlier
            // configuration do not survive.
            for (var i = 1; i <= IOpcServerPlugin.STATIC_RESERVED_VALUES_PER_CONNECTION; i++)
            {
                if (!processedPositions.Contains(i) && staticNodesDictionary.TryGetValue(i, out var staticOpcNode))
                {
                    staticOpcNode.Reset();
                }
            }

            lock (_StaticNodesRootLock)
            {
                _StaticNodesRoot.ApplyChanges(_OpcContext, true);
            }

            // The report delegate is invoked on the sender's thread, and only when initialization
            // has set it.
            _ReportDelegate?.Invoke(this, MachineEventCode.StaticNodesUpdated);

            return result;
        }


        /// <summary>
        /// Each update goes to every node mapped under its Id, and IDs without nodes are ignored.
        /// The whole batch runs under the map lock, so it cannot interleave with a rebuild or a
        /// static remapping, and the changes are applied once per batch.
        /// </summary>
        public void OnValuesReceived(object sender, ValueChangedEventArgs args)
        {
            if (_IsDeinitialized)
            {
                return;
            }

            // Update node values
            lock (_NodesMapLock)
            {
                for (var i = 0; i < args.ValueUpdates.Count; i++)
                {
                    var value = args.ValueUpdates[i];
                    if (!_NodesMap.TryGetValue(value.Id, out var nodeList))
                    {
                        continue;
                    }

                    for (var j = 0; j < nodeList.Count; j++)
                    {
                        var opcNode = nodeList[j];

                        UpdateOpcNodeValue(opcNode, value);
                    }
                }
            }

            ApplyChanges(_OpcContext, true);
        }

        /// <summary>
        /// Maps the connection status to two statuses: one for nodes that hold a value and one for
        /// empty nodes. For example, Disconnected gives UncertainNoCommunicationLastUsableValue or
        /// BadNoCommunication, and Connected gives Good or BadWaitingForInitialData. Statuses
        /// outside the listed ones give Uncertain in both cases.
        /// </summary>
        public void OnConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs e)
        {
            var hasValueStatus = e.Status switch
            {
                ConnectionStatus.Disconnected => OpcStatusCode.UncertainNoCommunicationLastUsableValue,
                ConnectionStatus.Connected => OpcStatusCode.Good,
                ConnectionStatus.Connecting => OpcStatusCode.UncertainNoCommunicationLastUsableValue,
                ConnectionStatus.ConnectedUnstable => OpcStatusCode.UncertainLastUsableValue,
                _ => OpcStatusCode.Uncertain
            };
            var hasNoValueStatus = e.Status switch
            {
                ConnectionStatus.Disconnected => OpcStatusCode.BadNoCommunication,
                ConnectionStatus.Connecting => OpcStatusCode.BadNoCommunication,
                ConnectionStatus.ConnectedUnstable => OpcStatusCode.BadNoCommunication,
                ConnectionStatus.Connected => OpcStatusCode.BadWaitingForInitialData,
                _ => OpcStatusCode.Uncertain
            };

            UpdateAllNodesStatus(hasValueStatus, hasNoValueStatus);
        }

        /// <summary>
        /// The callback type for InitializeAsync. This node passes itself as the sender and a
        /// machine event code such as StaticNodesUpdated.
        /// </summary>
        public delegate void ReportMachineEvent(OpcConnectionNode sender, MachineEventCode eventCode);
    }
}
