/*
 * Adapts the common boiler API to one legacy controller by turning each request into calls on a
 * protocol object and mapping its error codes back to response and connect codes. Connecting runs
 * a fixed sequence: read the version and clock, read customer data, check the licence callback,
 * log in, optionally set the controller clock, choose the text language, open the cache, load six
 * lists from cache or controller, build the menu tree, components and texts, then read the error
 * logs and the forcing state. The menu tree, components, configuration codes, parameter display
 * types and texts built there are what later requests read, so a successful connect must come
 * first. Messages the controller sends on its own come back through the callback members and are
 * passed on to the data service or the new-log event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Common.Util;
using Communication.Common.Api;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Forcing;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Internal;
using Communication.Common.Api.Requests.Lang;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Api.Requests.Reset;
using Communication.Common.Api.Requests.System;
using Communication.Common.Api.Requests.Values;
using Communication.Common.Client;
using Communication.Common.Connection.Proxy;
using Communication.Common.Data;
using Communication.Common.Data.Collections;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Descriptor;
using Communication.Common.Values.Service;
using Communication.Legacy.Caching;
using Communication.Legacy.Ibn;
using Communication.Legacy.Ibn.Data;
using Communication.Legacy.InternalApi;
using Communication.Legacy.ProtocolImpl;
using Communication.Legacy.ProtocolImpl.MessageBuilder.Common;
using Communication.Legacy.Service;
using Communication.Legacy.Util;
using Communication.Medium;
using log4net;
using Logging;
using Permission = Communication.Common.Api.Requests.Permission;
using Version = Communication.Common.Data.Version;

namespace Communication.Legacy.Client
{
    /// <summary>
    /// API client of the legacy frame protocol (SPS4000 and LTC3200 controllers) over a serial or
    /// TCP adapter.
    /// </summary>
    public sealed class ApiClient : IApiClient, IBoilerApi, IBoilerTriggeredMessageCallback, IDisposable
    {
        private readonly ILog _Logger = Logger.Default();
        /// <summary>
        /// The adapter itself: CloseAsync closes it, and its readiness decides whether a timeout
        /// while connecting counts as an interface fault.
        /// </summary>
        private readonly ICommunicationAdapter _Medium;
        /// <summary>
        /// Every controller request goes through this object; it also holds the scaling data,
        /// counter lookup table and time offset that this class feeds it while connecting.
        /// </summary>
        private readonly Rs232ProtocolApi _ProtocolApi;
        private readonly BoilerControllerType _ControllerType;

        /// <summary>
        /// Stays null until SetProxy is called; its only use is being passed to a new data service,
        /// which gets whatever proxy was set at that moment.
        /// </summary>
        private IConnectionProxy _ConnectionProxy;
        /// <summary>
        /// Null until CreateDataService runs; pushed values and the results of set and force
        /// requests reach it only when it exists.
        /// </summary>
        private LegacyValueDataService _DataService;
        /// <summary>
        /// Created only while connecting, and only for the LTC3200 or for an SPS4000 new enough for
        /// caching; while null, every cache read is skipped and every cache write is left out.
        /// </summary>
        private LegacyCacheDao _CacheDao;

        /// <summary>
        /// Null when the controller reports no menu entries; that null makes the system
        /// configuration feature and request report themselves unsupported.
        /// </summary>
        private TreeNode<ValueDescriptorLegacyWrapper> _MenuTree;
        private List<Component> _Components = new List<Component>();
        /// <summary>
        /// Read fresh on each connect and used with the current permission to decide which
        /// components and values are visible.
        /// </summary>
        private IReadOnlyList<BoilerConfigurationEntry> _ConfigurationCodes = new List<BoilerConfigurationEntry>();
        /// <summary>
        /// Maps a parameter ID to its menu display type so that parameter changes pushed by the
        /// controller can be converted; entries are only added or overwritten, never removed.
        /// </summary>
        private readonly Dictionary<short, MenuEntryDisplayType> _ParameterDisplayTypes = new Dictionary<short, MenuEntryDisplayType>();
        /// <summary>
        /// Replaced as a whole at the end of BuildComponents, so readers see either the complete
        /// old or the complete new set.
        /// </summary>
        private Dictionary<TextId, string> _Texts = new Dictionary<TextId, string>();

        /// <summary>
        /// Makes a second Dispose a no-op and stops CloseAsync from touching the protocol object
        /// and adapter after disposal.
        /// </summary>
        private bool _IsDisposed;

        /// <summary>
        /// Throws at once for a null adapter; the controller type is fixed for the client's
        /// lifetime and decides which special cases apply while connecting and building menus.
        /// </summary>
        public ApiClient(ICommunicationAdapter medium, BoilerControllerType type)
        {
            _Medium = medium ?? throw new ArgumentNullException(nameof(medium));
            _ControllerType = type;
            // Passing this client as the callback lets the protocol layer deliver error logs,
            // heating time and parameter changes to the explicit callback members below.
            _ProtocolApi = new Rs232ProtocolApi(medium, type, this);
            // Undone in Dispose, so a disposed client no longer mirrors or forwards connection
            // status.
            _ProtocolApi.OnConnectionStatusChanged += OnProtocolConnectionStatusChanged;

            // Both status descriptors are built the same way: readable by everyone, writable by
            // nobody, visible whatever the configuration, each with its own reserved value ID and
            // caption.
            IValueDescriptorWritable plantStatus = new IntStringPairValueDescriptor(ReservedValueIds.StatusValues.BOILER_PLANT_STATUS_VALUE_ID);
            plantStatus.ReadPermission = Permission.Everyone;
            plantStatus.WritePermission = Permission.None;
            plantStatus.CaptionTextId = new AppResourceTextId("TXT_GEN_HEADER_SYSTEMSTATE");
            plantStatus.ConfigurationInfo = ValueDescriptorUtil.GetAlwaysVisibleConfigurationInfo();
            BoilerPlantStatusValue = plantStatus;
            IValueDescriptorWritable boilerStatus = new IntStringPairValueDescriptor(ReservedValueIds.StatusValues.BOILER_STATUS_VALUE_ID);
            boilerStatus.ReadPermission = Permission.Everyone;
            boilerStatus.WritePermission = Permission.None;
            boilerStatus.CaptionTextId = new AppResourceTextId("TXT_GEN_HEADER_BOILERSTATE");
            boilerStatus.ConfigurationInfo = ValueDescriptorUtil.GetAlwaysVisibleConfigurationInfo();
            BoilerStatusValue = boilerStatus;
        }

        #region - Events and properties -

        /// <summary>
        /// Raised for each error log the controller sends, but when a cache exists only if the
        /// cache accepts the entry.
        /// </summary>
        public event EventHandler<NewErrorLogEventArgs> OnNewErrorLog;

        /// <summary>
        /// Raised only by an enable forcing request whose reply changes the state; the state read
        /// while connecting is stored without raising it.
        /// </summary>
        public event EventHandler<ForcingEnabledChangedEventArgs> OnForcingEnabledChanged;

        /// <summary>
        /// Forwarded from the protocol object after ConnectionStatus has been updated, with this
        /// client as sender.
        /// </summary>
        public event EventHandler<ConnectionStatusChangedEventArgs> OnConnectionStatusChanged;

        /// <summary>
        /// Raised after a system configuration has been written, whether or not single entries
        /// failed.
        /// </summary>
        public event EventHandler<ConfigurationChangedEventArgs> OnConfigurationChanged;

        /// <summary>
        /// Stays at the zero version until the first version reply while connecting.
        /// </summary>
        public Version BoilerSoftwareVersion { get; private set; } = Version.ZeroVersion;

        /// <summary>
        /// Replaced only when reading customer data succeeds; otherwise the default object goes to
        /// the licence callback and names the cache.
        /// </summary>
        public BoilerInformation BoilerInformation { get; private set; } = new BoilerInformation();

        /// <summary>
        /// Null until a login succeeds or runs without credentials; logout sets it back to null.
        /// </summary>
        public User CurrentUser { get; private set; }

        /// <summary>
        /// Starts as everyone, changes only through login and logout, and is the default filter for
        /// visibility checks and the component list.
        /// </summary>
        public Permission CurrentPermission { get; private set; } = Permission.Everyone;

        public IValueDescriptor BoilerPlantStatusValue { get; }

        public IValueDescriptor BoilerStatusValue { get; }

        public Variant<IValueDescriptor, string> BoilerPlantName { get; }

        public BoilerControllerType ConnectedControllerType => _ControllerType;

        /// <summary>
        /// Starts as connecting and afterwards mirrors every status event of the protocol object.
        /// </summary>
        public ConnectionStatus ConnectionStatus { get; private set; } = ConnectionStatus.Connecting;

        public bool IsForcingEnabled { get; private set; }

        public BoilerTypeInfo BoilerType { get; } = new BoilerTypeInfo(Common.Data.BoilerType.Unknown);

        /// <summary>
        /// Controller time minus PC time.
        /// </summary>
        public TimeSpan TimeDifference { get; private set; } = TimeSpan.Zero;

        /// <summary>
        /// Must be called before CreateDataService for the new service to get a proxy.
        /// </summary>
        void IApiClient.SetProxy(IConnectionProxy connectionProxy)
        {
            _ConnectionProxy = connectionProxy;
        }

        /// <summary>
        /// Each call creates a new service and replaces the stored one, so only the latest service
        /// receives pushed value updates.
        /// </summary>
        public IValueDataService CreateDataService(TimeSpan initialInterval, string connectionId)
        {
            _DataService = new LegacyValueDataService(_ConnectionProxy, initialInterval, connectionId);
            return _DataService;
        }

        /// <summary>
        /// A given filter permission replaces the current user's permission for this one check; the
        /// configuration codes are always the ones read while connecting.
        /// </summary>
        public bool IsValueVisible(IValueDescriptor valueDescriptor, Permission? filterPermission = null)
        {
            return ComponentVisibilityUtil.IsComponentValueVisible(valueDescriptor,
                new VisibilityCheckParams(filterPermission ?? CurrentPermission, _ConfigurationCodes));
        }

        #endregion - Events and properties -

        #region - Connection -

        /// <summary>
        /// A null argument throws before any task starts; everything else runs on the thread pool
        /// and ends as a result code rather than an exception.
        /// </summary>
        public Task<ConnectResultCode> ConnectAsync(ConnectArguments arguments, CancellationToken cancellationToken,
            EventHandler<ConnectProgressEventArgs> progressEventHandler = null)
        {
            // Thrown here, outside the task, so the caller gets the exception directly instead of
            // a faulted task.
            if (arguments == null)
            {
                throw new ArgumentNullException(nameof(arguments));
            }

            return Task.Run(() =>
            {
                try
                {
                    var result = Connect(arguments, cancellationToken, progressEventHandler);
                    if (result == ConnectResultCode.Success)
                    {
                        // Health checks and the new-log trigger start only after a full successful
                        // connect, so no triggered message arrives while lists and menus are still
                        // being built.
                        _ProtocolApi.EnableHealthChecksAndNewErrorLogsTrigger(true);
                    }

                    return result;
                }
                catch (Medium.SerialPortOpeningException)
                {
                    // A serial port that cannot be opened is reported as an interface fault rather
                    // than as an unknown error.
                    return ConnectResultCode.InterfaceError;
                }
                catch (Exception ex)
                {
                    // Every other exception is logged and reported as unknown, so ConnectAsync
                    // itself never faults.
                    _Logger.Error("[ApiClient.ConnectAsync] Connecting to the legacy controller failed.", ex);
                    return ConnectResultCode.UnknownError;
                }
            });
        }

        /// <summary>
        /// Stops at the first failing step and maps its error; customer data, login and logs may be
        /// unsupported without failing, and later steps rely on state set by earlier ones.
        /// </summary>
        private ConnectResultCode Connect(ConnectArguments arguments, CancellationToken cancellation,
            EventHandler<ConnectProgressEventArgs> progress)
        {
            // A token cancelled before the start sends nothing to the controller.
            if (cancellation.IsCancellationRequested)
            {
                return ConnectResultCode.Cancelled;
            }

            // The version has to be read first: the LTC builder refuses every other command before.
            progress?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.Connecting));
            // The same reply carries the controller time, so the time offset is known before any
            // error log timestamp is converted.
            var errorCode = _ProtocolApi.RequestGetVersionAndSystemTime(cancellation, out var versionReply);
            if (errorCode != ErrorCode.Success)
            {
                return ToConnectResult(errorCode);
            }

            BoilerSoftwareVersion = versionReply.Version;
            UpdateTimeDifference(versionReply.SystemTime);
            // An LTC3200 below the minimum protocol version is refused here, before any other data
            // is read.
            if (_ControllerType == BoilerControllerType.Ltc3200 && BoilerSoftwareVersion < LegacyProtocolDefinitions.MIN_VERSION_LTC3200)
            {
                return ConnectResultCode.VersionIncompatibleDeviceProtocolOutdated;
            }

            progress?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.LoadInitialData));
            // An unsupported customer data request keeps the default boiler information; any other
            // failure ends the connect.
            errorCode = _ProtocolApi.RequestGetCustomerAndBoilerData(cancellation, out var customerReply);
            if (errorCode == ErrorCode.Success)
            {
                // The SAP equipment number is used only when the reply includes it; otherwise the
                // manufacturer ID stays at the not-set value.
                BoilerInformation = new BoilerInformation
                {
                    BoilerId = customerReply.BoilerNumber,
                    ManufacturerId = customerReply.IncludesEquipmentNumberSap ? customerReply.EquipmentNumberSap : BoilerInformation.NOT_SET_VALUE,
                };
            }
            else if (errorCode != ErrorCode.NotSupported)
            {
                return ToConnectResult(errorCode);
            }

            // The licence check is optional; when present it sees the boiler information just
            // read, or the default one when customer data was unsupported.
            if (arguments.IsControllerIdLicensedCallback != null && !arguments.IsControllerIdLicensedCallback(BoilerInformation))
            {
                return ConnectResultCode.NoLicense;
            }

            progress?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.Authenticate));
            // Credentials other than a user code come back as not supported and pass; a failed
            // login also passes when the arguments ask to ignore invalid credentials.
            var loginResponse = ProcessRequest(new LoginRequest(arguments.LoginCredentials, cancellation));
            if (!loginResponse.WasSuccessful && loginResponse.StatusCode != ResponseState.StatusCode.NotSupported
                && !arguments.DoIgnoreInvalidCredentials)
            {
                // Only an unauthorized status becomes invalid credentials; every other failure
                // goes through the general mapping.
                return loginResponse.StatusCode == ResponseState.StatusCode.Unauthorized
                    ? ConnectResultCode.InvalidLoginCredentials
                    : ToConnectResult(loginResponse.StatusCode);
            }

            // Goes through the set time request, which reads the time back and so also refreshes
            // the time offset.
            if (arguments.SynchronizeTime == ConnectArguments.TimeSyncOption.SyncTimeOfController)
            {
                progress?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.SynchronizeTime));
                var timeResponse = ProcessRequest(new SetSystemDateTimeRequest(DateTime.Now, cancellation));
                if (!timeResponse.WasSuccessful)
                {
                    return ToConnectResult(timeResponse.StatusCode);
                }
            }

            // The result of choosing the text language is not checked, so a refusal does not stop
            // the connect.
            _ProtocolApi.RequestSetTextsLanguage(new SetRequestedTextsLanguageCall { Index = EnumConversionUtil.ToLegacyType(arguments.Language) },
                cancellation, out _);
            // The LTC3200 always gets a cache, an SPS4000 only from the caching version on; the
            // cache is made with the version, language and boiler ID.
            if (_ControllerType != BoilerControllerType.Sps4000 || BoilerSoftwareVersion >= SoftwareVersionSpecialHandlingDefinitions.VERSION_SPS_MIN_CACHING)
            {
                _CacheDao = new LegacyCacheDao(BoilerSoftwareVersion, arguments.Language, BoilerInformation.BoilerId);
                // Deleting happens before any list is read, so every list in this connect comes
                // from the controller.
                if (arguments.DoDeleteCache)
                {
                    _CacheDao.DeleteCaches();
                }
            }

            // A failed list ends the connect before anything is built, leaving menus, components
            // and texts from any earlier connect in place.
            errorCode = LoadLists(cancellation, progress, out var lists);
            if (errorCode != ErrorCode.Success)
            {
                return ToConnectResult(errorCode);
            }

            progress?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.ProcessingData));
            BuildComponents(lists);

            progress?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.LoadLogs));
            // The logs request also replaces the cached log entries; an unsupported logs request
            // is not a failure.
            var logsResponse = ProcessRequest(new GetErrorLogsRequest(cancellation));
            if (!logsResponse.WasSuccessful && logsResponse.StatusCode != ResponseState.StatusCode.NotSupported)
            {
                return ToConnectResult(logsResponse.StatusCode);
            }

            // A failed status read keeps the previous forcing state and does not fail the connect.
            if (_ProtocolApi.RequestGetVisualizationStatusCode(cancellation, out var statusReply) == ErrorCode.Success)
            {
                IsForcingEnabled = statusReply.Status.IsFlagSet(VisualizationStatusFlag.ForcingIsEnabled);
            }

            // A cancellation that arrives after the last request still yields Cancelled instead of
            // Success.
            return cancellation.IsCancellationRequested ? ConnectResultCode.Cancelled : ConnectResultCode.Success;
        }

        /// <summary>
        /// The lists read while connecting.
        /// </summary>
        private sealed class ControllerLists
        {
            /// <summary>
            /// LoadLists fills each field through an out parameter; a list the controller does not
            /// support ends up empty.
            /// </summary>
            public List<MenuListEntryReply> MenuEntries;
            public List<ParameterListEntryReply> Parameters;
            public List<CurrentValuesListEntryReply> CurrentValues;
            public List<StringParameterTextsListEntryReply> StringParameterTexts;
            public List<InfoTextListEntryReply> InfoTexts;
            public List<UnitTextsListEntryReply> UnitTexts;
        }

        /// <summary>
        /// Reads the six lists in fixed order and stops at the first failure; the configuration
        /// codes and the counter array that follow are always read from the controller.
        /// </summary>
        private ErrorCode LoadLists(CancellationToken cancellation, EventHandler<ConnectProgressEventArgs> progress, out ControllerLists lists)
        {
            lists = new ControllerLists();
            // The lambdas capture this local, so every list of one call checks the same cache
            // object.
            var dao = _CacheDao;

            // The && chain binds before ||: the cache is used only when it exists, has the list
            // and reads it; otherwise NoEntries assigns the out list and returns false, which
            // sends LoadList to the controller.
            var errorCode = LoadList(ConnectStage.LoadMenu, progress, out lists.MenuEntries,
                (out List<MenuListEntryReply> x) => dao != null && dao.HasMenuEntries() && dao.TryGetMenuEntries(out x) || NoEntries(out x),
                x => dao?.TrySetMenuEntries(x),
                (out List<MenuListEntryReply> x, EventHandler<int> counter) => _ProtocolApi.RequestMenuEntryList(cancellation, out x, counter));
            if (errorCode == ErrorCode.Success)
            {
                // Parameters and current values share one stage, and the three text lists after
                // them share another, so progress shows one stage for each group.
                errorCode = LoadList(ConnectStage.LoadValueInformation, progress, out lists.Parameters,
                    (out List<ParameterListEntryReply> x) => dao != null && dao.HasParameterEntries() && dao.TryGetParameterEntries(out x) || NoEntries(out x),
                    x => dao?.TrySetParameterEntries(x),
                    (out List<ParameterListEntryReply> x, EventHandler<int> counter) => _ProtocolApi.RequestParameterMetaInfoList(cancellation, out x, counter));
            }

            if (errorCode == ErrorCode.Success)
            {
                errorCode = LoadList(ConnectStage.LoadValueInformation, progress, out lists.CurrentValues,
                    (out List<CurrentValuesListEntryReply> x) => dao != null && dao.HasCurrentValuesEntries() && dao.TryGetCurrentValueEntries(out x) || NoEntries(out x),
                    x => dao?.TrySetCurrentValueEntries(x),
                    (out List<CurrentValuesListEntryReply> x, EventHandler<int> counter) => _ProtocolApi.RequestCurrentValuesMetaInfoList(cancellation, out x, counter));
            }

            if (errorCode == ErrorCode.Success)
            {
                errorCode = LoadList(ConnectStage.LoadLanguageFile, progress, out lists.StringParameterTexts,
                    (out List<StringParameterTextsListEntryReply> x) => dao != null && dao.HasStringParameterTexts() && dao.TryGetStringParameterTexts(out x) || NoEntries(out x),
                    x => dao?.TrySetStringParameterTexts(x),
                    (out List<StringParameterTextsListEntryReply> x, EventHandler<int> counter) => _ProtocolApi.RequestStringParameterTextsList(cancellation, out x, counter));
            }

            if (errorCode == ErrorCode.Success)
            {
                errorCode = LoadList(ConnectStage.LoadLanguageFile, progress, out lists.InfoTexts,
                    (out List<InfoTextListEntryReply> x) => dao != null && dao.HasInfoTexts() && dao.TryGetInfoTexts(out x) || NoEntries(out x),
                    x => dao?.TrySetInfoTexts(x),
                    (out List<InfoTextListEntryReply> x, EventHandler<int> counter) => _ProtocolApi.RequestInfoTextsList(cancellation, out x, counter));
            }

            if (errorCode == ErrorCode.Success)
            {
                errorCode = LoadList(ConnectStage.LoadLanguageFile, progress, out lists.UnitTexts,
                    (out List<UnitTextsListEntryReply> x) => dao != null && dao.HasUnitTexts() && dao.TryGetUnitTexts(out x) || NoEntries(out x),
                    x => dao?.TrySetUnitTexts(x),
                    (out List<UnitTextsListEntryReply> x, EventHandler<int> counter) => _ProtocolApi.RequestUnitTextsList(cancellation, out x, counter));
            }

            if (errorCode != ErrorCode.Success)
            {
                return errorCode;
            }

            // The configuration may change at any time, so it is never taken from the cache.
            errorCode = _ProtocolApi.RequestConfigurationCodes(cancellation, out var configurationReply);
            if (errorCode == ErrorCode.Success)
            {
                // A null code list becomes empty; an unsupported request keeps the codes already
                // held, which are empty on a first connect.
                _ConfigurationCodes = configurationReply.BoilerConfigurationCodes ?? new List<BoilerConfigurationEntry>();
            }
            else if (errorCode != ErrorCode.NotSupported)
            {
                return errorCode;
            }

            // The counter array becomes the protocol object's lookup table; the menu tree built
            // later reads that table back.
            errorCode = _ProtocolApi.RequestGetCountersArray(new GetCountersArrayCall(), cancellation, out var countersReply);
            if (errorCode == ErrorCode.Success)
            {
                _ProtocolApi.SetCounterLookupTableInformation(countersReply.IdMappings);
            }

            // Unsupported counters count as success, but any other counter error fails the whole
            // load even though all six lists are already in place.
            return errorCode == ErrorCode.Success || errorCode == ErrorCode.NotSupported ? ErrorCode.Success : errorCode;
        }

        /// <summary>
        /// A custom delegate is needed because Func and Action cannot have out parameters.
        /// </summary>
        private delegate bool TryGetList<T>(out List<T> list);

        /// <summary>
        /// The count handler receives the number of items read so far, which LoadList turns into
        /// progress events.
        /// </summary>
        private delegate ErrorCode RequestListFunc<T>(out List<T> list, EventHandler<int> receivedItemsCountHandler);

        /// <summary>
        /// Always assigns null and returns false, so it can close an || chain, assign the out list
        /// on every path and still report a miss.
        /// </summary>
        private static bool NoEntries<T>(out List<T> list)
        {
            list = null;
            return false;
        }

        /// <summary>
        /// Takes a list from the cache or else from the controller, which then fills the cache.
        /// </summary>
        private ErrorCode LoadList<T>(ConnectStage stage, EventHandler<ConnectProgressEventArgs> progress, out List<T> list,
            TryGetList<T> tryGetCached, Action<List<T>> setCached, RequestListFunc<T> request)
        {
            // Reported before the cache check, so a list taken from the cache still shows its
            // stage.
            progress?.Invoke(this, new ConnectProgressEventArgs(stage));
            // A cache hit with a null list counts as a miss and the list is read from the
            // controller.
            if (tryGetCached(out list) && list != null)
            {
                return ErrorCode.Success;
            }

            // Every count from the controller is reported as progress of the same stage.
            var errorCode = request(out list, (sender, count) => progress?.Invoke(this, new ConnectProgressEventArgs(stage, count)));
            if (errorCode == ErrorCode.Success)
            {
                // Only lists read from the controller are stored; a list taken from the cache is
                // not stored again.
                setCached(list);
            }
            else if (errorCode == ErrorCode.NotSupported)
            {
                // An unsupported list becomes empty and counts as success, but it is not stored in
                // the cache.
                list = new List<T>(0);
                errorCode = ErrorCode.Success;
            }

            return errorCode;
        }

        /// <summary>
        /// Sets the scaling and string parameter hints, builds the menu tree and the components and
        /// collects the texts of the language file.
        /// </summary>
        private void BuildComponents(ControllerLists lists)
        {
            // For a duplicate ID the dictionary keeps the last entry, while the scaling step below
            // keeps the first: with two parameters of ID 5, the menu tree sees the second and
            // value conversion uses the first.
            var parameters = new Dictionary<short, ParameterListEntryReply>();
            var scalingInfos = new List<RawValueScalingInformation>();
            foreach (var parameter in lists.Parameters)
            {
                parameters[parameter.Id] = parameter;
                scalingInfos.Add(new RawValueScalingInformation(parameter.Id, RawValueScalingInformation.Category.Parameter, parameter.Scale, parameter.DecimalPlaces));
            }

            var currentValues = new Dictionary<short, CurrentValuesListEntryReply>();
            foreach (var currentValue in lists.CurrentValues)
            {
                currentValues[currentValue.Id] = currentValue;
                scalingInfos.Add(new RawValueScalingInformation(currentValue.Id, RawValueScalingInformation.Category.CurrentValue, currentValue.Scale, currentValue.DecimalPlaces));
            }

            // Grouping by category and raw ID keeps a parameter and a current value with the same
            // ID apart; within each group only the first entry is used.
            _ProtocolApi.SetValueConversionInformation(scalingInfos.GroupBy(x => (x.ValueCategory, x.RawId)).Select(x => x.First()));
            // Only IDs of parameters flagged as string parameters are passed, as a list built once
            // here.
            _ProtocolApi.SetFreeTextStringParameterIdsHint(lists.Parameters.Where(x => x.IsStringParameter).Select(x => x.Id).ToList());

            // Heating time entries of the LTC carry a plain display type; the descriptors know them
            // by the reserved type.
            var menuEntries = lists.MenuEntries
                .Select(x => _ControllerType == BoilerControllerType.Ltc3200 && HeatingTimesDefinitions.Ltc3200.IsHeatingTimeEntry(x)
                    ? x.RewriteDisplayType(MenuEntryDisplayType.TimeScheduleReserved)
                    : x)
                .ToList();
            // Runs on the rewritten entries, so LTC heating time parameters are stored with the
            // reserved display type that pushed updates are converted with.
            foreach (var entry in menuEntries.Where(x => UniqueIdUtil.GetCategory(x.DisplayType) == ValueCategory.Parameter))
            {
                _ParameterDisplayTypes[entry.ParamId] = entry.DisplayType;
            }

            // The cached tree and components are used only when both are present and both read as
            // non-null; any other outcome rebuilds both from the lists.
            if (!(_CacheDao != null && _CacheDao.HasValueDescriptors() && _CacheDao.HasComponents()
                  && _CacheDao.TryGetValueDescriptors(out _MenuTree) && _CacheDao.TryGetComponents(out _Components)
                  && _MenuTree != null && _Components != null))
            {
                // No menu entries means no tree and no components, which also makes the system
                // configuration unsupported.
                _MenuTree = menuEntries.Count == 0
                    ? null
                    : MenuTreeUtil.GenerateFullMenuTree(menuEntries, _ControllerType, parameters, currentValues,
                        lists.StringParameterTexts, _ProtocolApi.GetCurrentCounterLookupTableInformation());
                _Components = _MenuTree == null
                    ? new List<Component>()
                    : ComponentUtil.GetComponentsFromTree(_MenuTree, _ControllerType, lists.StringParameterTexts);
                // Full caption text IDs are set before caching, so cached components already carry
                // them.
                ValueDescriptorUtil.UpdateFullQualifiedCaptionTextIds(_Components);
                // An empty result is not cached, so the next connect tries to build the tree
                // again.
                if (_MenuTree != null)
                {
                    _CacheDao?.TrySetValueDescriptors(_MenuTree);
                    _CacheDao?.TrySetComponents(_Components);
                }
            }

            // Texts come from the lists on every connect, even when tree and components came from
            // the cache; a later entry with the same text ID overwrites an earlier one.
            var texts = new Dictionary<TextId, string>();
            foreach (var entry in lists.MenuEntries)
            {
                // Captions are keyed by the entry's list index and use the original entries, not
                // the rewritten ones.
                texts[UniqueIdUtil.GetTextId(UniqueIdUtil.TextType.Caption, entry.ListIndex)] = entry.Caption;
            }

            foreach (var entry in lists.InfoTexts)
            {
                texts[UniqueIdUtil.GetTextId(UniqueIdUtil.TextType.InfoText, entry.Id)] = entry.Text;
            }

            foreach (var entry in lists.UnitTexts)
            {
                texts[UniqueIdUtil.GetTextId(UniqueIdUtil.TextType.UnitText, entry.Id)] = entry.Text;
            }

            foreach (var entry in lists.StringParameterTexts)
            {
                // String parameter texts need both the list ID and the value ID, as one list holds
                // the texts of every value of a parameter.
                texts[UniqueIdUtil.GetTextId(UniqueIdUtil.TextType.StringParameterText, entry.ListId, entry.ValueId)] = entry.Text;
            }

            _Texts = texts;
        }

        /// <summary>
        /// Works synchronously and returns a completed task; it stops the health checks and closes
        /// the adapter but does not dispose anything.
        /// </summary>
        public Task CloseAsync()
        {
            _Logger.Info("[ApiClient.CloseAsync]");
            if (!_IsDisposed)
            {
                _ProtocolApi.EnableHealthChecksAndNewErrorLogsTrigger(false);
                _Medium.Close();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Safe to call more than once; the event is detached before the protocol object is
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            if (_IsDisposed)
            {
                return;
            }

            _IsDisposed = true;
            _ProtocolApi.OnConnectionStatusChanged -= OnProtocolConnectionStatusChanged;
            _ProtocolApi.Dispose();
            _CacheDao?.Dispose();
        }

        /// <summary>
        /// The property is set before the event runs, so handlers that read ConnectionStatus see
        /// the new value.
        /// </summary>
        private void OnProtocolConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs e)
        {
            ConnectionStatus = e.Status;
            OnConnectionStatusChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Example: controller 10:05, PC 10:00 gives a TimeDifference of +5 minutes; the protocol
        /// object gets −5 minutes, which ToErrorLogEntry adds to controller timestamps to move them
        /// to PC time.
        /// </summary>
        private void UpdateTimeDifference(DateTime controllerTime)
        {
            TimeDifference = controllerTime - DateTime.Now;
            _ProtocolApi.TimeDifference = -TimeDifference;
        }

        #endregion - Connection -

        #region - Messages sent by the controller -

        /// <summary>
        /// Converts the entry first; with a cache, an entry the cache does not accept raises no
        /// event.
        /// </summary>
        void IBoilerTriggeredMessageCallback.OnErrorLogReceived(ErrorListEntryReply errorListEntry)
        {
            var entry = ToErrorLogEntry(errorListEntry);
            if (_CacheDao == null || _CacheDao.TryAddLogEntry(entry))
            {
                OnNewErrorLog?.Invoke(this, new NewErrorLogEventArgs(entry));
            }
        }

        /// <summary>
        /// Heating time windows are always converted with the reserved window display type; without
        /// a data service the update is dropped.
        /// </summary>
        void IBoilerTriggeredMessageCallback.OnHeatingTimeUpdateReceived(HeatingTimeListEntryReply heatingTime)
        {
            _DataService?.OnValueUpdateReceived(_ProtocolApi.ConvertRawValue(heatingTime.Id, MenuEntryDisplayType.TimeScheduleWindowReserved, heatingTime));
        }

        /// <summary>
        /// Changes of parameters not found in the menu are logged and dropped, as are values the
        /// conversion returns as null.
        /// </summary>
        void IBoilerTriggeredMessageCallback.OnParameterUpdateReceived(ParameterChangedReply parameter)
        {
            if (!_ParameterDisplayTypes.TryGetValue(parameter.ParamId, out var displayType))
            {
                _Logger.Warn($"Received a change of the unknown parameter {parameter.ParamId}");
                return;
            }

            var value = _ProtocolApi.ConvertRawValue(displayType, parameter.RawValue, parameter.ParamId);
            if (value != null)
            {
                _DataService?.OnValueUpdateReceived(value);
            }
        }

        /// <summary>
        /// Builds the log entry from the reply: the shifted timestamp, group and severity from the
        /// area flags, event flags from the status, and an error key.
        /// </summary>
        private ErrorLogEntry ToErrorLogEntry(ErrorListEntryReply reply)
        {
            // Controller time stamps are moved to PC time.
            reply = reply.ManipulateTimestamp(reply.ErrorTimeStamp + _ProtocolApi.TimeDifference);
            _ProtocolApi.TryGetGroupFromAreaTypeFlags(reply.AreaTypeFlags, out var group);
            _ProtocolApi.TryGetSeverityFromAreaTypeFlags(reply.AreaTypeFlags, out var severity);
            Rs232ProtocolApi.TryGetEventFlagsFromAreaTypeFlags(reply.Status, out var eventFlags);
            // The path is always empty, so keys from this controller differ only in group and ID.
            var key = new ErrorEntryKey { Id = reply.ErrorNr, Path = string.Empty, Group = group };
            // The error counts as gone or acknowledged exactly when the reply status is that
            // event.
            var error = new Error(key, severity, reply.ErrorTimeStamp, reply.Status == ErrorEvent.Gone, reply.Status == ErrorEvent.Ack);
            return new ErrorLogEntry(error, reply.ErrorTimeStamp, eventFlags, reply.ErrorText ?? string.Empty);
        }

        #endregion - Messages sent by the controller -

        #region - Requests -

        /// <summary>
        /// Most features depend on the protocol object reporting the matching command as supported;
        /// five features are always available, and the system configuration needs a menu tree.
        /// </summary>
        public bool IsFeatureSupported(IBoilerApi.ApiFeature feature)
        {
            switch (feature)
            {
                case IBoilerApi.ApiFeature.Ping:
                    return IsSupported(MessageBuilderDefs.CommandId.Echo);
                case IBoilerApi.ApiFeature.LoginUserCode:
                    return IsSupported(MessageBuilderDefs.CommandId.GetAccessLevel);
                case IBoilerApi.ApiFeature.Logout:
                case IBoilerApi.ApiFeature.GetComponents:
                case IBoilerApi.ApiFeature.GetValues:
                case IBoilerApi.ApiFeature.GetLanguageFiles:
                case IBoilerApi.ApiFeature.GetVersions:
                    return true;
                case IBoilerApi.ApiFeature.SetValue:
                case IBoilerApi.ApiFeature.SetSystemConfiguration:
                    return IsSupported(MessageBuilderDefs.CommandId.SetParameterValue);
                case IBoilerApi.ApiFeature.ForceValue:
                case IBoilerApi.ApiFeature.EnableForcing:
                    return IsSupported(MessageBuilderDefs.CommandId.SetForcing);
                case IBoilerApi.ApiFeature.GetCustomerInfo:
                case IBoilerApi.ApiFeature.SetCustomerInfo:
                    return IsSupported(MessageBuilderDefs.CommandId.GetCustomerAndBoilerData);
                case IBoilerApi.ApiFeature.GetErrorLogs:
                    return IsSupported(MessageBuilderDefs.CommandId.GetErrorsListEntry);
                case IBoilerApi.ApiFeature.AcknowledgeError:
                    return IsSupported(MessageBuilderDefs.CommandId.ExternalSubCommandAckError);
                case IBoilerApi.ApiFeature.GetSystemTime:
                    return IsSupported(MessageBuilderDefs.CommandId.GetSystemTimeAndVersion);
                case IBoilerApi.ApiFeature.SetSystemTime:
                    return IsSupported(MessageBuilderDefs.CommandId.SetSystemTime);
                case IBoilerApi.ApiFeature.Reset:
                    return IsSupported(MessageBuilderDefs.CommandId.ResetToDefaultValues);
                case IBoilerApi.ApiFeature.SetBoilerLanguage:
                    return IsSupported(MessageBuilderDefs.CommandId.SetControllerLanguage);
                case IBoilerApi.ApiFeature.RemoteControl:
                    return IsSupported(MessageBuilderDefs.CommandId.BoilerRemoteControl);
                case IBoilerApi.ApiFeature.TriggerFunction:
                    return IsSupported(MessageBuilderDefs.CommandId.ExternalSubCommandAckTriggerButton);
                case IBoilerApi.ApiFeature.SetBoilerReleaseCode:
                    return IsSupported(MessageBuilderDefs.CommandId.ExternalSubCommandBoilerReleaseCode);
                case IBoilerApi.ApiFeature.GetSystemConfiguration:
                    // False before a connect and after a connect that found no menu entries.
                    return _MenuTree != null;
                default:
                    return false;
            }
        }

        private bool IsSupported(MessageBuilderDefs.CommandId command)
        {
            return _ProtocolApi.IsCommandSupported(command, false);
        }

        /// <summary>
        /// A failed ping carries the mapped status code instead of a plain pong.
        /// </summary>
        public PongResponse ProcessRequest(PingRequest request)
        {
            var errorCode = _ProtocolApi.RequestPing(request.CancellationToken);
            return errorCode == ErrorCode.Success ? new PongResponse() : new PongResponse(ToStatusCode(errorCode));
        }

        /// <summary>
        /// Without credentials the user becomes everyone without asking the controller; only user
        /// code credentials are sent, anything else is answered as not supported.
        /// </summary>
        public LoginResponse ProcessRequest(LoginRequest request)
        {
            if (request.Credentials == null)
            {
                CurrentPermission = Permission.Everyone;
                CurrentUser = new User(CurrentPermission);
                return new LoginResponse(CurrentPermission, CurrentUser);
            }

            if (request.Credentials is not UserCodeCredentials userCode)
            {
                return new LoginResponse(ResponseState.StatusCode.NotSupported);
            }

            var errorCode = _ProtocolApi.RequestGetAccessRights(new GetAccessRightsCall { Code = (ushort)userCode.UserCode },
                request.CancellationToken, out var reply);
            // A failed request leaves the current permission and user as they were.
            if (errorCode != ErrorCode.Success)
            {
                return new LoginResponse(ToStatusCode(errorCode));
            }

            // A code without any rights is no valid code.
            if (reply.Permission == ProtocolImpl.Permission.All)
            {
                return new LoginResponse(LoginFailureReason.InvalidCredentials);
            }

            // The controller's rights are converted to the common permission, and a new user is
            // made with them.
            CurrentPermission = EnumConversionUtil.ToCommonType(reply.Permission);
            CurrentUser = new User(CurrentPermission);
            return new LoginResponse(CurrentPermission, CurrentUser);
        }

        /// <summary>
        /// Only local state changes; the controller is not told, and the user becomes null rather
        /// than an everyone user.
        /// </summary>
        public LogoutResponse ProcessRequest(LogoutRequest request)
        {
            CurrentPermission = Permission.Everyone;
            CurrentUser = null;
            return new LogoutResponse();
        }

        /// <summary>
        /// Filtered on every call, so a login or logout changes the result without reloading
        /// components.
        /// </summary>
        public GetComponentsResponse ProcessRequest(GetComponentsRequest request)
        {
            var visibleComponents = ComponentUtil.GetVisibleComponents(_Components,
                new VisibilityCheckParams(CurrentPermission, _ConfigurationCodes));
            return new GetComponentsResponse(visibleComponents);
        }

        public GetValuesResponse ProcessRequest(GetValuesRequest request)
        {
            var errorCode = _ProtocolApi.GetValues(request.ValueIds, out var values, request.CancellationToken);
            return errorCode == ErrorCode.Success ? new GetValuesResponse(values) : new GetValuesResponse(ToStatusCode(errorCode));
        }

        /// <summary>
        /// The value the controller returns, not the requested one, goes to the data service so
        /// subscribers see it at once.
        /// </summary>
        public SetValueResponse ProcessRequest(SetValueRequest request)
        {
            _Logger.Info($"[{nameof(ApiClient)}.{nameof(SetValueRequest)}] Value: {request.NewValue}");
            var errorCode = _ProtocolApi.SetValue(request.NewValue, request.CancellationToken, out var value);
            if (errorCode != ErrorCode.Success)
            {
                return new SetValueResponse(ToStatusCode(errorCode));
            }

            _DataService?.OnValueUpdateReceived(value);
            return new SetValueResponse(value, true);
        }

        /// <summary>
        /// Uses the same write path as a set value request without logging, and does not check here
        /// whether forcing is enabled.
        /// </summary>
        public ForceValueResponse ProcessRequest(ForceValueRequest request)
        {
            var errorCode = _ProtocolApi.SetValue(request.NewValue, request.CancellationToken, out var value);
            if (errorCode != ErrorCode.Success)
            {
                return new ForceValueResponse(ToStatusCode(errorCode));
            }

            _DataService?.OnValueUpdateReceived(value);
            return new ForceValueResponse(value, true);
        }

        /// <summary>
        /// The response and IsForcingEnabled carry the state the controller replies with, which may
        /// differ from the requested one.
        /// </summary>
        public EnableForcingResponse ProcessRequest(EnableForcingRequest request)
        {
            var errorCode = _ProtocolApi.RequestSetForcing(new SetForcingCall { Enabled = request.ActivateForcing },
                request.CancellationToken, out var reply);
            if (errorCode != ErrorCode.Success)
            {
                return new EnableForcingResponse(ToStatusCode(errorCode));
            }

            if (IsForcingEnabled != reply.IsEnabled)
            {
                IsForcingEnabled = reply.IsEnabled;
                OnForcingEnabledChanged?.Invoke(this, new ForcingEnabledChangedEventArgs(IsForcingEnabled));
            }

            return new EnableForcingResponse(reply.IsEnabled);
        }

        /// <summary>
        /// The texts come in the language requested while connecting.
        /// </summary>
        public GetLanguageFileResponse ProcessRequest(GetLanguageFileRequest request)
        {
            // No controller call; a language change after connecting does not reload these texts.
            return new GetLanguageFileResponse(_Texts);
        }

        /// <summary>
        /// Asks each touch display from 1 up to the fixed count; failed requests and zero versions
        /// are left out, and no display is asked when the command is unsupported.
        /// </summary>
        public GetVersionsResponse ProcessRequest(GetVersionsRequest request)
        {
            var displayVersions = new List<Version>();
            if (IsSupported(MessageBuilderDefs.CommandId.GetTouchVersion))
            {
                for (byte touchId = 1; touchId <= MessageBuilderDefs.PayloadConstants.SoftwareVersion.NUMBER_OF_TOUCH_DISPLAYS; touchId++)
                {
                    if (_ProtocolApi.RequestGetTouchVersions(new TouchVersionCall { TouchId = touchId }, request.CancellationToken, out var reply) == ErrorCode.Success
                        && reply.Version != Version.ZeroVersion)
                    {
                        displayVersions.Add(reply.Version);
                    }
                }
            }

            return new GetVersionsResponse(BoilerSoftwareVersion, displayVersions);
        }

        /// <summary>
        /// Only the customer number is filled; names, phone and address stay empty, and the
        /// client's BoilerInformation property is not updated.
        /// </summary>
        public GetCustomerInfoResponse ProcessRequest(GetCustomerInfoRequest request)
        {
            var errorCode = _ProtocolApi.RequestGetCustomerAndBoilerData(request.CancellationToken, out var reply);
            if (errorCode != ErrorCode.Success)
            {
                return new GetCustomerInfoResponse(ToStatusCode(errorCode));
            }

            return new GetCustomerInfoResponse(new CustomerInformation { CustomerNumber = reply.CustomerNumber }, new BoilerInformation
            {
                BoilerId = reply.BoilerNumber,
                ManufacturerId = reply.IncludesEquipmentNumberSap ? reply.EquipmentNumberSap : BoilerInformation.NOT_SET_VALUE,
            });
        }

        /// <summary>
        /// The numbers are sent unsigned; a manufacturer ID at the not-set value (−1) is sent as 0,
        /// while 12345 is sent as 12345.
        /// </summary>
        public SetCustomerInfoResponse ProcessRequest(SetCustomerInfoRequest request)
        {
            var call = new SetCustomerAndBoilerDataCall
            {
                CustomerNumber = (uint)request.CustomerInformation.CustomerNumber,
                BoilerNumber = (uint)request.BoilerInformation.BoilerId,
                EquipmentNumberSap = request.BoilerInformation.ManufacturerId == BoilerInformation.NOT_SET_VALUE ? 0 : (uint)request.BoilerInformation.ManufacturerId,
            };
            var errorCode = _ProtocolApi.RequestSetCustomerAndBoilerData(call, request.CancellationToken, out var reply);
            if (errorCode != ErrorCode.Success)
            {
                return new SetCustomerInfoResponse(ToStatusCode(errorCode));
            }

            // The response is built from the controller's reply, so it shows what the controller
            // stored, not what was requested.
            return new SetCustomerInfoResponse(new CustomerInformation { CustomerNumber = reply.CustomerNumber }, new BoilerInformation
            {
                BoilerId = reply.BoilerNumber,
                ManufacturerId = reply.IncludesEquipmentNumberSap ? reply.EquipmentNumberSap : BoilerInformation.NOT_SET_VALUE,
            });
        }

        /// <summary>
        /// The converted logs replace the cached log entries when a cache exists.
        /// </summary>
        public GetErrorLogsResponse ProcessRequest(GetErrorLogsRequest request)
        {
            var errorCode = _ProtocolApi.RequestErrorsList(request.CancellationToken, out var entries);
            if (errorCode != ErrorCode.Success)
            {
                return new GetErrorLogsResponse(ToStatusCode(errorCode));
            }

            var logs = entries.Select(ToErrorLogEntry).ToList();
            _CacheDao?.TrySetLogEntries(logs);
            return new GetErrorLogsResponse(logs);
        }

        /// <summary>
        /// The ID is sent as a short; the acknowledgement counts only when the reply echoes the
        /// same ID.
        /// </summary>
        public AcknowledgeErrorResponse ProcessRequest(AcknowledgeErrorRequest request)
        {
            var errorCode = _ProtocolApi.RequestAcknowledgeError(new AcknowledgeErrorCall { ErrorId = (short)request.ErrorKey.Id },
                request.CancellationToken, out var reply);
            return errorCode == ErrorCode.Success
                ? new AcknowledgeErrorResponse(reply.ErrorId == request.ErrorKey.Id)
                : new AcknowledgeErrorResponse(ToStatusCode(errorCode));
        }

        /// <summary>
        /// Every read of the controller time also refreshes the time offset used for log
        /// timestamps.
        /// </summary>
        public GetSystemDateTimeResponse ProcessRequest(GetSystemDateTimeRequest request)
        {
            var errorCode = _ProtocolApi.RequestGetVersionAndSystemTime(request.CancellationToken, out var reply);
            if (errorCode != ErrorCode.Success)
            {
                return new GetSystemDateTimeResponse(ToStatusCode(errorCode));
            }

            UpdateTimeDifference(reply.SystemTime);
            return new GetSystemDateTimeResponse(reply.SystemTime);
        }

        /// <summary>
        /// The controller does not answer the new time, so it is read back.
        /// </summary>
        public SetSystemDateTimeResponse ProcessRequest(SetSystemDateTimeRequest request)
        {
            // A UTC time is converted to local time first; local and unspecified times are sent
            // unchanged.
            var newTime = request.NewTime.Kind == DateTimeKind.Utc ? request.NewTime.ToLocalTime() : request.NewTime;
            var errorCode = _ProtocolApi.RequestSetSystemTime(new SetSystemTimeCall { SystemTime = newTime }, request.CancellationToken, out _);
            if (errorCode == ErrorCode.Success)
            {
                errorCode = _ProtocolApi.RequestGetVersionAndSystemTime(request.CancellationToken, out var reply);
                if (errorCode == ErrorCode.Success)
                {
                    UpdateTimeDifference(reply.SystemTime);
                    return new SetSystemDateTimeResponse(reply.SystemTime);
                }
            }

            // Reached when either setting or reading back fails, with that step's error.
            return new SetSystemDateTimeResponse(ToStatusCode(errorCode));
        }

        /// <summary>
        /// A reset the controller does not accept is still a successful response, with WasAccepted
        /// false.
        /// </summary>
        public ResetResponse ProcessRequest(ResetRequest request)
        {
            var errorCode = _ProtocolApi.RequestSetToDefaultValues(new SetDefaultValuesCall { Method = EnumConversionUtil.ToLegacyType(request.Method) },
                request.CancellationToken, out var reply);
            return errorCode == ErrorCode.Success
                ? new ResetResponse(request.Method, reply.WasAccepted)
                : new ResetResponse(ToStatusCode(errorCode));
        }

        /// <summary>
        /// Sets the controller's own language, which is a different call from the text language
        /// chosen while connecting; the texts held here stay as they are.
        /// </summary>
        public SetBoilerLanguageResponse ProcessRequest(SetBoilerLanguageRequest request)
        {
            var errorCode = _ProtocolApi.RequestSetTextsLanguage(new SetControllerLanguageCall { Language = EnumConversionUtil.ToLegacyType(request.Language) },
                request.CancellationToken, out SetControllerLanguageReply reply);
            return errorCode == ErrorCode.Success
                ? new SetBoilerLanguageResponse(request.Language, reply.WasSuccessful)
                : new SetBoilerLanguageResponse(ToStatusCode(errorCode));
        }

        /// <summary>
        /// The response carries the system state the controller replies with.
        /// </summary>
        public RemoteControlResponse ProcessRequest(RemoteControlRequest request)
        {
            var errorCode = _ProtocolApi.RequestRemoteControl(new BoilerRemoteControlCall { OnOff = EnumConversionUtil.ToLegacyType(request.State) },
                request.CancellationToken, out var reply);
            return errorCode == ErrorCode.Success
                ? new RemoteControlResponse(EnumConversionUtil.ToCommonType(reply.SystemState))
                : new RemoteControlResponse(ToStatusCode(errorCode));
        }

        /// <summary>
        /// The response carries the function the controller reports back.
        /// </summary>
        public TriggerFunctionResponse ProcessRequest(TriggerFunctionRequest request)
        {
            var errorCode = _ProtocolApi.RequestTriggerButton(new TriggerMasterDisplayButtonCall { Function = EnumConversionUtil.ToLegacyType(request.Function) },
                request.CancellationToken, out var reply);
            return errorCode == ErrorCode.Success
                ? new TriggerFunctionResponse(EnumConversionUtil.ToCommonType(reply.Function))
                : new TriggerFunctionResponse(ToStatusCode(errorCode));
        }

        /// <summary>
        /// The response carries the release code the controller reports back.
        /// </summary>
        public SetBoilerReleaseCodeResponse ProcessRequest(SetBoilerReleaseCodeRequest request)
        {
            var errorCode = _ProtocolApi.RequestSetReleaseCode(new SetBoilerReleaseCall { Code = EnumConversionUtil.ToLegacyType(request.ReleaseCode) },
                request.CancellationToken, out var reply);
            return errorCode == ErrorCode.Success
                ? new SetBoilerReleaseCodeResponse(EnumConversionUtil.ToCommonType(reply.Code))
                : new SetBoilerReleaseCodeResponse(ToStatusCode(errorCode));
        }

        /// <summary>
        /// Internal tasks are never supported on this controller; the task ID is echoed back.
        /// </summary>
        InternalTaskResponse IBoilerApi.ProcessRequest(InternalTaskRequest request)
        {
            return new InternalTaskResponse(request.TaskId, ResponseState.StatusCode.NotSupported);
        }

        /// <summary>
        /// Reads the IBN configuration: the menus visible to the current user with their values, the
        /// configuration codes and the heating times.
        /// </summary>
        public GetSystemConfigurationResponse ProcessRequest(GetSystemConfigurationRequest request)
        {
            // Without a menu tree there is nothing to read menus from.
            if (_MenuTree == null)
            {
                return new GetSystemConfigurationResponse(ResponseState.StatusCode.NotSupported);
            }

            // Unsupported heating times are not an error; whatever list the request gives back is
            // passed on.
            var errorCode = _ProtocolApi.RequestHeatingTimesList(request.CancellationToken, out var heatingTimes);
            if (errorCode != ErrorCode.Success && errorCode != ErrorCode.NotSupported)
            {
                return new GetSystemConfigurationResponse(ToStatusCode(errorCode));
            }

            // The builder reads values one ID at a time through this lookup; a failed read gives
            // null for that value instead of failing the whole configuration.
            var configuration = new IbnConfigurationBuilder(_ControllerType,
                    id => _ProtocolApi.GetValues(new List<string> { id }, out var values, request.CancellationToken) == ErrorCode.Success
                        ? values.FirstOrDefault()
                        : null)
                .AddMenus(_MenuTree, CurrentPermission, _Texts)
                .AddConfigurationCodes(_ConfigurationCodes)
                .AddHeatingTimes(heatingTimes)
                .Build();
            return new GetSystemConfigurationResponse(configuration);
        }

        /// <summary>
        /// Writes the parameter values, configuration codes and heating times of an IBN
        /// configuration. Entries that cannot be written are reported by caption.
        /// </summary>
        public SetSystemConfigurationResponse ProcessRequest(SetSystemConfigurationRequest request)
        {
            // Only IBN configurations can be written; any other type is answered as not supported.
            if (!(request.Configuration is IbnConfiguration configuration))
            {
                return new SetSystemConfigurationResponse(ResponseState.StatusCode.NotSupported);
            }

            // Numbers in the file are read with German formatting, so "12,5" means twelve and a
            // half.
            var culture = new CultureInfo("de-DE");
            var failedEntries = new List<string>();
            var processed = 0;
            // Entries are written in file order; a cancellation returns the failures so far, and
            // the entries already written stay written.
            foreach (var entry in configuration.ConfigurationEntries)
            {
                if (request.CancellationToken.IsCancellationRequested)
                {
                    return new SetSystemConfigurationResponse(ResponseState.StatusCode.Cancelled, failedEntries);
                }

                // Entry types other than these three count as successful without sending anything.
                var errorCode = entry switch
                {
                    IbnFileConfigurationCodeEntry codeEntry => SetConfigurationCode(codeEntry, request.CancellationToken),
                    IbnFileHeatingTimeEntry timeEntry => SetHeatingTime(timeEntry, request.CancellationToken),
                    IbnFileValueEntry valueEntry => SetParameter(valueEntry, culture, request.CancellationToken),
                    _ => ErrorCode.Success
                };
                if (errorCode != ErrorCode.Success)
                {
                    // A failure is recorded as the caption with its error code and does not stop
                    // the remaining entries.
                    failedEntries.Add($"{entry.Caption} ({errorCode})");
                }

                // Counts every entry handled, failed or not.
                request.ProgressUpdateAction?.Invoke(++processed);
            }

            // Not raised when the write was cancelled.
            OnConfigurationChanged?.Invoke(this, new ConfigurationChangedEventArgs(EventReason.VisibilityChanged));
            return new SetSystemConfigurationResponse(ResponseState.StatusCode.Success, failedEntries);
        }

        /// <summary>
        /// Example: "Group3" becomes group 3; NumberStyles.None rejects signs and spaces, and a
        /// missing group or one outside the byte range is a format error.
        /// </summary>
        private ErrorCode SetConfigurationCode(IbnFileConfigurationCodeEntry entry, CancellationToken cancellation)
        {
            if (!byte.TryParse(entry.ConfigurationGroup?.Replace("Group", string.Empty, StringComparison.Ordinal), NumberStyles.None, CultureInfo.InvariantCulture, out var group))
            {
                return ErrorCode.FormatErrorRequest;
            }

            // Option code 5 gives OptionSet 5 and OptionClear 0xFFFFFFFA: every bit not set in the
            // option code goes into the clear mask.
            var call = new SetBoilerConfigurationCall
            {
                ConfigurationGroup = group,
                ConfigurationCode = (uint)entry.ConfigurationCode,
                OptionSet = (uint)entry.OptionCode,
                OptionClear = ~(uint)entry.OptionCode,
            };
            return _ProtocolApi.RequestSetBoilerConfigurationCode(call, cancellation, out _);
        }

        private ErrorCode SetHeatingTime(IbnFileHeatingTimeEntry entry, CancellationToken cancellation)
        {
            // Rows without a window number are headings.
            if (!short.TryParse(entry.WindowId?.Replace("Window", string.Empty, StringComparison.Ordinal), NumberStyles.None, CultureInfo.InvariantCulture, out var windowId))
            {
                // Example: "Window12" gives window 12; anything that does not parse is skipped as
                // success.
                return ErrorCode.Success;
            }

            // All four phases must parse; one bad phase sends nothing for the whole window.
            var phases = new[] { entry.Phase1, entry.Phase2, entry.Phase3, entry.Phase4 }.Select(ParseHeatingTimePhase).ToList();
            if (phases.Any(x => x == null))
            {
                return ErrorCode.FormatErrorRequest;
            }

            var call = new SetHeatingTimeCall { Id = windowId, Phase1 = phases[0].Value, Phase2 = phases[1].Value, Phase3 = phases[2].Value, Phase4 = phases[3].Value };
            return _ProtocolApi.RequestSetHeatingTime(call, cancellation, out _);
        }

        /// <summary>
        /// Reads a phase written as "HH:MM - HH:MM"; "--:-- - --:--" is a disabled phase.
        /// </summary>
        private static HeatingTimePhase? ParseHeatingTimePhase(string phase)
        {
            // A null phase becomes an empty string, which gives one part and so null.
            var times = (phase ?? string.Empty).Split(" - ");
            if (times.Length != 2)
            {
                return null;
            }

            // Both sides must be dashes; "--:-- - 10:00" is neither disabled nor parsable and
            // gives null.
            if (times.All(x => x == "--:--"))
            {
                return new HeatingTimePhase { IsEnabled = false };
            }

            // The hh format cannot read 24, so an end of "24:00" is checked as "00:00" just to
            // pass parsing; a start of "24:00" fails.
            if (!TimeSpan.TryParseExact(times[0], "hh\\:mm", CultureInfo.InvariantCulture, out var start)
                || !TimeSpan.TryParseExact(times[1] == "24:00" ? "00:00" : times[1], "hh\\:mm", CultureInfo.InvariantCulture, out var end))
            {
                return null;
            }

            // Example: "06:00 - 22:00" gives minutes 360 to 1320, and an end of "24:00" gives
            // 1440.
            return new HeatingTimePhase
            {
                IsEnabled = true,
                StartTotalMinutes = (int)start.TotalMinutes,
                EndTotalMinutes = times[1] == "24:00" ? 24 * 60 : (int)end.TotalMinutes,
            };
        }

        /// <summary>
        /// Only entries that carry their parameter ID can be written; the others are captions.
        /// </summary>
        private ErrorCode SetParameter(IbnFileValueEntry entry, CultureInfo culture, CancellationToken cancellation)
        {
            // Skipping counts as success, so rows without an ID or with an empty value are never
            // reported as failed.
            if (!short.TryParse(entry.InternalId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var paramId) || string.IsNullOrEmpty(entry.Value))
            {
                return ErrorCode.Success;
            }

            // Parameters without scaling data loaded while connecting cannot be converted and are
            // reported as not supported.
            if (!_ProtocolApi.HasScalingInformationForParameterId(paramId))
            {
                return ErrorCode.NotSupported;
            }

            ParameterValueRaw rawValue;
            // An integer is tried before a float: "12" takes the integer path and "12,5" the float
            // path; "12.5" fails both, as German formatting groups with the dot and the float
            // style allows no grouping.
            if (int.TryParse(entry.Value, NumberStyles.Integer, culture, out var intValue))
            {
                _ProtocolApi.TryConvertToRawParameterValue(paramId, intValue, out rawValue);
            }
            else if (float.TryParse(entry.Value, NumberStyles.Float, culture, out var floatValue))
            {
                _ProtocolApi.TryConvertToRawParameterValue(paramId, floatValue, out rawValue);
            }
            else
            {
                return ErrorCode.FormatErrorRequest;
            }

            // The converted raw value is sent by parameter ID, and the error code of that write is
            // the result of the entry.
            return _ProtocolApi.RequestSetParameterValueById(new SetParameterCall { ParamId = paramId, RawValue = rawValue }, cancellation);
        }

        #endregion - Requests -

        #region - Conversions -

        /// <summary>
        /// End-of-data and format errors both count as an invalid response; any code not listed
        /// becomes an unknown error.
        /// </summary>
        private static ResponseState.StatusCode ToStatusCode(ErrorCode errorCode)
        {
            switch (errorCode)
            {
                case ErrorCode.Success:
                    return ResponseState.StatusCode.Success;
                case ErrorCode.Timeout:
                    return ResponseState.StatusCode.Timeout;
                case ErrorCode.Cancellation:
                    return ResponseState.StatusCode.Cancelled;
                case ErrorCode.NotSupported:
                    return ResponseState.StatusCode.NotSupported;
                case ErrorCode.FormatErrorRequest:
                    return ResponseState.StatusCode.BadRequest;
                case ErrorCode.ValidationFailed:
                    return ResponseState.StatusCode.ValidationFailed;
                case ErrorCode.EarlyEnd:
                case ErrorCode.FormatError:
                    return ResponseState.StatusCode.InvalidResponse;
                default:
                    return ResponseState.StatusCode.UnknownError;
            }
        }

        private ConnectResultCode ToConnectResult(ErrorCode errorCode)
        {
            return ToConnectResult(ToStatusCode(errorCode));
        }

        /// <summary>
        /// Each caller reaches this only after a failed step; unsupported means the controller type
        /// does not fit, and any other status becomes a protocol error.
        /// </summary>
        private ConnectResultCode ToConnectResult(ResponseState.StatusCode statusCode)
        {
            switch (statusCode)
            {
                case ResponseState.StatusCode.Cancelled:
                    return ConnectResultCode.Cancelled;
                case ResponseState.StatusCode.Timeout:
                    // An adapter that never got ready is a fault of the interface, not of the controller.
                    return _Medium.IsReady ? ConnectResultCode.NotReachable : ConnectResultCode.InterfaceError;
                case ResponseState.StatusCode.NotSupported:
                    return ConnectResultCode.ControllerTypeIncompatible;
                default:
                    return ConnectResultCode.ProtocolError;
            }
        }

        #endregion - Conversions -
    }
}
