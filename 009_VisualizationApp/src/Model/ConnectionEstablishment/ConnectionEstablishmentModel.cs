/*
 * Connects the visualization app to boiler controllers over a serial port, a network address, a
 * hostname or a direct Ethernet cable, and manages logging in and out on those connections.
 * CreateConnectionAsync checks the license credentials first. For direct Ethernet it then
 * reconfigures a local network adapter, turns the settings into connect arguments, and records a
 * history entry. It opens the data source, runs time and license checks, and unlocks licensed
 * features. Settings of successful direct Ethernet connections are kept in a locked dictionary
 * keyed by connection id, so the reset methods can later return the adapter to a DHCP client. The
 * class also builds connection settings from command-line arguments or saved history entries, and
 * keeps the auto-logout manager in step with the licensed keep-logon feature.
 */
using CDE.MVVM.Navigation;
using Common;
using Common.Licensing;
using Common.Util;
using Communication.Common;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Api.Requests.System;
using Communication.Common.Client;
using Communication.Common.Data;
using Communication.Connection;
using Communication.DirectEthernet;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using IPNetwork = System.Net.IPNetwork2;
using System.Threading;
using System.Threading.Tasks;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Initializing;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.History;
using Visualization.App.Model.History.Dao;
using Visualization.App.Model.Settings;
using Visualization.App.Model.TrendSystem.Source;
using Visualization.App.Utils;
using Visualization.App.ViewModel.Dialog.Generic;

namespace Visualization.App.Model.ConnectionEstablishment
{
    /// <summary>
    /// Most collaborators are fetched from SimpleIoc.Default when needed, so the container must
    /// already hold the license, data source, history, settings and dialog services before any
    /// method here runs.
    /// </summary>
    internal class ConnectionEstablishmentModel : IConnectionEstablishmentModel, IDisposable
    {
        /// <summary>
        /// Largest allowed gap in minutes between controller time and PC time. It is used by the
        /// sync prompt, the check after a sync, and the license cross check.
        /// </summary>
        private const int MAX_TIME_SYNC_DIFF_MINUTES = 1;

        private readonly ILog _Logger = Logger.Default();

        /// <summary>
        /// Maps a connection id to the settings used to open a direct Ethernet connection. Entries
        /// are added only after such a connection succeeds, and are removed when a reset is run
        /// with that id. Any non-empty content makes IsDirectEthernetConnectionActive return true.
        /// </summary>
        private readonly Dictionary<string, ConnectionSettings> _DirectEthernetConnections = new Dictionary<string, ConnectionSettings>();
        /// <summary>
        /// Guards every read and write of _DirectEthernetConnections, because connects and resets
        /// can finish on thread-pool threads.
        /// </summary>
        private readonly object _DirectEthernetConnectionsLock = new object();

        private readonly AutoLogoutManager _AutoLogoutManager = new AutoLogoutManager();

        /// <summary>
        /// Subscribes to license feature changes so auto-logout can follow the keep-logon feature.
        /// Dispose removes this handler again.
        /// </summary>
        public ConnectionEstablishmentModel()
        {
            var featureHandler = SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>();
            featureHandler.OnUnlockedFeaturesChanged += FeatureManagerOnUnlockedFeaturesChanged;
            // Auto-logout starts enabled unless the current license grants keep-logon.
            // FeatureManagerOnUnlockedFeaturesChanged adjusts it on later changes.
            if (!_AutoLogoutManager.IsEnabled && !featureHandler.IsKeepLogon)
            {
                _AutoLogoutManager.Enable();
            }
        }

        /// <summary>
        /// Checks run in a set order: the license, then the single-session rule, then adapter
        /// setup. After that come argument building, the history entry and the connect attempts. A
        /// failure at any step returns an error result, except an Unknown controller type, which
        /// throws.
        /// </summary>
        public async Task<ConnectResult> CreateConnectionAsync(ConnectionSettings settings, EventHandler<ConnectProgressEventArgs> progressEventHandler, CancellationToken cancellationToken)
        {
            if (settings.BoilerControllerType == BoilerControllerType.Unknown)
            {
                throw new InvalidOperationException("This connection type is only intended to be used for development purposes!");
            }

            _Logger.Debug($"[{nameof(CreateConnectionAsync)}] Settings:\r\n{settings}");

            // DoIgnoreInvalidCredentials skips the local license file check entirely. It is also
            // passed on to the connect arguments in GetConnectArguments.
            if (!settings.DoIgnoreInvalidCredentials && !DoCheckLicenseCredentials(settings.LoginCredentials, out var licenseConnectResult))
            {
                return ConnectResult.FromError(licenseConnectResult);
            }

            var dsm = SimpleIoc.Default.GetInstance<IDataSourceManager>();
            // Without the multi-session feature, only one live data source may exist. The only
            // exception is when the new credentials carry a license whose MultiSession value is
            // true. Otherwise the connect is refused before anything is opened.
            if (!SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>().IsMultiSession && dsm.GetLiveDataSourceInfos().Any()
                && settings.LoginCredentials is not LicenseCredentialsBase { LicenseContent.MultiSession.Value: true })
            {
                return ConnectResult.FromError(ConnectResultCode.TimeDifference, new ApplicationException());
            }

            var isDirectEthernet = settings.ConnectMode == ConnectionType.IpDirect;

            // The adapter must be configured before GetConnectArguments runs. In DHCP mode,
            // SetupDirectEthernetConnectionAsync writes the device address into
            // settings.DeviceIpAddress, and the IP endpoint builder then reads it.
            if (isDirectEthernet)
            {
                try
                {
                    await SetupDirectEthernetConnectionAsync(settings).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // On setup failure the user sees the error and is offered a reset of the
                    // adapter to DHCP client. The connect then ends with InterfaceError whether or
                    // not the reset was chosen.
                    _Logger.Error("Failed to setup direct ethernet connection.", ex);
                    var dialogController = SimpleIoc.Default.GetInstance<IDialogController>();
                    var dialogViewModel = GenericDialogViewModel.FromError(ViewLocalizationManager.Instance.TXT_DIAG_DIRECT_ETHERNERT_ERROR_TITLE, ViewLocalizationManager.Instance.TXT_DIAG_DIRECT_ETHERNERT_ERROR_MSG).SetException(ex).Build();
                    await dialogController.ShowDialogAsync(dialogViewModel).ConfigureAwait(true);

                    var resetQuestionedViewModel = GenericDialogViewModel.FromInfo(ViewLocalizationManager.Instance.TXT_DIAG_DIRECT_ETHERNET_RESET_TITLE, ViewLocalizationManager.Instance.TXT_DIAG_DIRECT_ETHERNET_RESET_MSG).SetDisplayButtons(System.Windows.MessageBoxButton.YesNo).Build();
                    // The Yes/No dialog counts as confirmed only when it returns DialogResult.OK.
                    // Choosing it changes settings.DirectEthernetSettings, so the caller's
                    // settings object keeps the reset type afterwards.
                    if (await dialogController.ShowDialogAsync(resetQuestionedViewModel).ConfigureAwait(true) == DialogResult.OK)
                    {
                        settings.DirectEthernetSettings.DirectEthernetType = DirectEthernetType.ResetToDhcpClient;
                        await SetupDirectEthernetConnectionAsync(settings).ConfigureAwait(false);
                    }

                    return ConnectResult.FromError(ConnectResultCode.InterfaceError, ex);
                }
            }

            // Throws ArgumentException when the settings give no serial port, no IP address and no
            // non-blank hostname.
            var arguments = GetConnectArguments(settings);

            // A settings object built from a history entry carries that entry in OriginalEntry. In
            // that case the entry is updated in place instead of created, so the history keeps one
            // record for the connection.
            var alreadyExists = settings.OriginalEntry != null;
            if (alreadyExists)
            {
                // update values if any were changed
                UpdateConnectionEntry(settings.OriginalEntry, settings);
            }

            var entry = alreadyExists ? settings.OriginalEntry : CreateConnectionEntry(settings);

            entry.LastUsed = DateTime.Now;
            var historyModel = SimpleIoc.Default.GetInstance<IConnectionEntriesModel>();
            // The entry is stored before connecting, so CreateConnectionInternalAsync can map the
            // new connection id to it. It is deleted again below if the connect fails and the
            // entry was new.
            historyModel.AddOrUpdateEntry(entry);

            ConnectResult result = null;

            // Allows at most two attempts. The first RequiresAutoReconnect result sets
            // hasAlreadyRetried and triggers one more attempt. A second RequiresAutoReconnect is
            // returned like any other result.
            var hasAlreadyRetried = false;
            do
            {
                if (result?.ResultCode == ConnectResultCode.RequiresAutoReconnect)
                {
                    hasAlreadyRetried = true;
                }

                result = await CreateConnectionInternalAsync(arguments, entry, progressEventHandler, cancellationToken).ConfigureAwait(false);
            }
            while (result?.ResultCode == ConnectResultCode.RequiresAutoReconnect && !hasAlreadyRetried);

            if (!result.WasSuccessful)
            {
                // Entries that existed before this call stay in the history even when the connect
                // fails. Their updated fields and LastUsed time are kept.
                if (!alreadyExists)
                {
                    historyModel.DeleteEntry(entry);
                }

                if (isDirectEthernet)
                {
                    // After a failed direct Ethernet connect, the user is asked whether to reset
                    // the adapter. A null connection id means no dictionary entry is removed,
                    // since none was added for this attempt.
                    await ConnectionSettingsResetConnectionWithUserQuestionAsync(settings, null).ConfigureAwait(true);
                }

                return result;
            }

            // Update entry properties that change during/after connection
            entry.LastUsed = DateTime.Now;

            // The device name is replaced by the data source's default name unless the user gave a
            // custom name that is not blank. An empty default name leaves the current name
            // unchanged.
            if (string.IsNullOrWhiteSpace(entry.DeviceName) || !entry.IsCustomDeviceName)
            {
                var name = dsm.GetSourceName(result.DataSourceInfo)?.DefaultName;
                if (!string.IsNullOrEmpty(name))
                {
                    entry.DeviceName = name;
                }
            }

            var boilerConnectionManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            var connection = boilerConnectionManager.GetConnection(result.DataSourceInfo.SourceId);
            // The cache key and the permission are known only once the connection exists, which is
            // why the entry is saved a second time below.
            entry.CacheKey = CacheKey.FromConnectionCacheKey(connection.ConnectionInfo.CacheKey);
            // The permission reached by this login is stored only when the credentials are saved
            // too. Without saved credentials a later reconnect starts as Everyone.
            entry.Permission = settings.DoSaveCredentials ? connection.StatusInfo.CurrentPermission : Permission.Everyone;

            historyModel.AddOrUpdateEntry(entry);

            if (!isDirectEthernet)
            {
                return result;
            }

            lock (_DirectEthernetConnectionsLock)
            {
                // Dictionary.Add throws ArgumentException if this connection id is already
                // registered. The id comes from the boiler connection manager for the new source.
                _DirectEthernetConnections.Add(connection.ConnectionInfo.ConnectionId, settings);
            }

            return result;
        }

        /// <summary>
        /// Shows the reset question and returns true only for DialogResult.OK. Any other result,
        /// including closing the dialog, counts as a no.
        /// </summary>
        public async Task<bool> ConnectionSettingsResetConnectionQuestion()
        {
            var dialogController = SimpleIoc.Default.GetInstance<IDialogController>();
            var dialogViewModel = GenericDialogViewModel.FromInfo(ViewLocalizationManager.Instance.TXT_DIAG_DIRECT_ETHERNET_RESET_TITLE, ViewLocalizationManager.Instance.TXT_DIAG_DIRECT_ETHERNET_RESET_MSG).SetDisplayButtons(System.Windows.MessageBoxButton.YesNo).Build();
            return await dialogController.ShowDialogAsync(dialogViewModel).ConfigureAwait(true) == DialogResult.OK;
        }

        public bool IsDirectEthernetConnectionActive()
        {
            lock (_DirectEthernetConnectionsLock)
            {
                return _DirectEthernetConnections.Any();
            }
        }

        /// <summary>
        /// Does nothing for ids that were never registered as direct Ethernet connections. This
        /// includes ids of serial, network or hostname connections.
        /// </summary>
        public async Task ResetConnectionWithUserQuestionAsync(string connectionId)
        {
            ConnectionSettings settings = null;

            lock (_DirectEthernetConnectionsLock)
            {
                if (_DirectEthernetConnections.ContainsKey(connectionId))
                {
                    settings = _DirectEthernetConnections[connectionId];
                }
            }

            if (settings == null)
            {
                return;
            }

            // The settings object is shared with the dictionary, so the reset below changes the
            // stored settings as well.
            await ConnectionSettingsResetConnectionWithUserQuestionAsync(settings, connectionId).ConfigureAwait(true);
        }

        /// <summary>
        /// Same lookup as ResetConnectionWithUserQuestionAsync, but it resets the adapter right
        /// away without asking.
        /// </summary>
        public async Task ResetConnectionWithoutUserQuestionAsync(string connectionId)
        {
            ConnectionSettings settings = null;

            lock (_DirectEthernetConnectionsLock)
            {
                if (_DirectEthernetConnections.ContainsKey(connectionId))
                {
                    settings = _DirectEthernetConnections[connectionId];
                }
            }

            if (settings == null)
            {
                return;
            }

            await ConnectionSettingsResetConnectionWithoutUserQuestionAsync(settings, connectionId).ConfigureAwait(true);
        }

        private async Task ConnectionSettingsResetConnectionWithUserQuestionAsync(ConnectionSettings settings, string connectionId)
        {
            if (settings == null)
            {
                _Logger.Warn("try to reset null connection is not possible");
                return;
            }

            // Nothing changes and the dictionary keeps the entry when the user declines.
            if (!await ConnectionSettingsResetConnectionQuestion().ConfigureAwait(true))
            {
                return;
            }

            await ConnectionSettingsResetConnectionWithoutUserQuestionAsync(settings, connectionId).ConfigureAwait(true);
        }

        private async Task ConnectionSettingsResetConnectionWithoutUserQuestionAsync(ConnectionSettings settings, string connectionId)
        {
            if (settings == null)
            {
                _Logger.Warn("try to reset null connection is not possible");
                return;
            }

            // Switching the stored type makes SetupDirectEthernetConnectionAsync take the reset
            // branch. The original DHCP or static type is not restored afterwards.
            settings.DirectEthernetSettings.DirectEthernetType = DirectEthernetType.ResetToDhcpClient;

            // If the reset throws, the exception leaves this method before the dictionary entry is
            // removed, so the connection still counts as active.
            await SetupDirectEthernetConnectionAsync(settings).ConfigureAwait(false);

            // A null id comes from the failed-connect path in CreateConnectionAsync, where nothing
            // was added to the dictionary.
            if (connectionId == null)
            {
                return;
            }

            lock (_DirectEthernetConnectionsLock)
            {
                if (_DirectEthernetConnections.ContainsKey(connectionId))
                {
                    _DirectEthernetConnections.Remove(connectionId);
                }
            }
        }

        /// <summary>
        /// Runs on the thread pool with the caller's cancellation token. It returns a
        /// ChangeUserResult instead of throwing for login errors, while exceptions from the license
        /// check or feature handler still propagate.
        /// </summary>
        public async Task<ChangeUserResult> ChangeUserAsync(IBoilerConnection connection, LoginCredentials credentials, CancellationToken cancellation)
        {
            return await Task.Run(async () =>
            {
                // Missing credentials wait 500 ms and then report InvalidCredentials, without
                // contacting the controller.
                if (credentials == null)
                {
                    await Task.Delay(500).ConfigureAwait(false);
                    return new ChangeUserResult(ChangeUserState.InvalidCredentials);
                }

                // License credentials are checked against the local license file before any login
                // request is sent. Non-license credentials always pass this check.
                if (!DoCheckLicenseCredentials(credentials, out var licenseConnectResult))
                {
                    return new ChangeUserResult(ChangeUserResult.ConvertConnectResultCode(licenseConnectResult));
                }

                try
                {
                    var loginResponse = await connection.LoginAsync(new LoginRequest(credentials, cancellation)).ConfigureAwait(false);

                    // A null response maps to UnknownError. An unsuccessful one maps its failure
                    // reason through ChangeUserResult.ConvertLoginFailureCode.
                    if (loginResponse is not { WasSuccessful: true })
                    {
                        return new ChangeUserResult(loginResponse == null ? ChangeUserState.UnknownError : ChangeUserResult.ConvertLoginFailureCode(loginResponse.LoginFailureReason));
                    }
                }
                catch (Exception ex)
                {
                    _Logger.Error("[ConnectionEntriesModel.ChangeUserAsync]", ex);
                    return new ChangeUserResult(ChangeUserState.UnknownError, ex);
                }

                var featureHandler = SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>();
                // Unlocked features are keyed by the connection id. LogoutUserAsync and
                // CloseConnectionAsync use the same kind of key to remove them.
                var sourceId = connection.ConnectionInfo.ConnectionId;

                // A license login replaces the features unlocked for this connection. Any other
                // login type removes them, so features never outlive a switch to plain user
                // credentials.
                if (credentials is LicenseCredentialsBase licenseCredentials)
                {
                    var loadedLicense = FileHandling.ReadLicense(licenseCredentials.LicenseFileContent);
                    var unlockedFeatures = (loadedLicense?.Visualization4).GetLicensedFeatures();
                    featureHandler.AddUnlockedFeatures(sourceId, unlockedFeatures, loadedLicense?.Visualization4.EquipmentIDs, loadedLicense?.User);
                }
                else
                {
                    featureHandler.RemoveUnlockedFeatures(sourceId);
                }

                return new ChangeUserResult(ChangeUserState.Success);
            }, cancellation).ConfigureAwait(false);
        }

        /// <summary>
        /// Features for the connection are removed whenever the logout call returns without an
        /// exception, even if the response is null or reports an error status.
        /// </summary>
        public async Task<ChangeUserResult> LogoutUserAsync(IBoilerConnection connection, CancellationToken cancellation)
        {
            return await Task.Run(async () =>
            {
                LogoutResponse response;
                try
                {
                    response = await connection.LogoutAsync(new LogoutRequest(cancellation)).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _Logger.Error($"[{nameof(ConnectionEstablishmentModel)}.{nameof(LogoutUserAsync)}]", ex);
                    return new ChangeUserResult(ChangeUserState.UnknownError, ex);
                }

                SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>().RemoveUnlockedFeatures(connection.ConnectionInfo.ConnectionId);
                // A null response gives UnknownError. Otherwise the response status code is
                // converted by ChangeUserResult.ConvertResponseCode.
                return new ChangeUserResult(response == null ? ChangeUserState.UnknownError : ChangeUserResult.ConvertResponseCode(response.StatusCode));
            }).ConfigureAwait(false);
        }

        public IEnumerable<SerialPort> GetAllComPorts()
        {
            // The sequence is deferred, so each enumeration creates new, unopened SerialPort
            // objects for the port names reported at that time.
            return SerialPort.GetPortNames().Select(value => new SerialPort(value));
        }

        public IList<DirectEthernetInterface> GetAllNetworkInterfaces()
        {
            return GetAllNetworkInterfacesAsIEnumerable().ToList();
        }

        /// <summary>
        /// Keeps only Ethernet-like adapters, including adapters of Unknown type. It sorts them as
        /// up adapters first, then down adapters, then all others, and orders each group by name
        /// using the invariant culture.
        /// </summary>
        private static IEnumerable<DirectEthernetInterface> GetAllNetworkInterfacesAsIEnumerable()
        {
            var nics = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Where(nic =>
            {
                System.Net.NetworkInformation.NetworkInterfaceType nicType = nic.NetworkInterfaceType;
                return nicType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet
                       ||
                       nicType == System.Net.NetworkInformation.NetworkInterfaceType.Unknown
                       ||
                       nicType == System.Net.NetworkInformation.NetworkInterfaceType.GigabitEthernet
                       ||
                       nicType == System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetFx
                       ||
                       nicType == System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetT;
            }).ToList();
            // Example: adapters "B" (Up), "A" (Down), "C" (Up) and "D" (Testing) sort to B, C, A,
            // D. The up adapters come first by name, then the down one, then the rest.
            nics.Sort((nic1, nic2) =>
            {
                var result = String.Compare(nic1.Name, nic2.Name, StringComparison.InvariantCulture);
                if (nic1.OperationalStatus.Equals(nic2.OperationalStatus))
                {
                    return result;
                }

                switch (nic1.OperationalStatus)
                {
                    // nic1 is up and nic2 has a different status, so nic1 goes first.
                    case System.Net.NetworkInformation.OperationalStatus.Up:
                        return -1;
                    // A down adapter comes after an up one and before adapters in any other state.
                    case System.Net.NetworkInformation.OperationalStatus.Down:
                        {
                            if (nic2.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                            {
                                return 1;
                            }

                            return -1;
                        }
                    default:
                        // Adapters that are neither up nor down sort after both, and by name
                        // among themselves.
                        if (nic2.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up || nic2.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Down)
                        {
                            return 1;
                        }

                        return result;
                }
            });

            foreach (var nic in nics)
            {
                // Created lazily as the list is walked. The display name puts the adapter name in
                // quotes before its description, for example "Ethernet 2" followed by a space and
                // the description.
                yield return new DirectEthernetInterface
                {
                    PhysicalAddress = nic.GetPhysicalAddress(),
                    Name = '"' + nic.Name + "\" " + nic.Description,
                    OperationalStatus = nic.OperationalStatus
                };
            }
        }

        /// <summary>
        /// The result list keeps this order: settings parsed from explicit connection parameters,
        /// then every autostart entry, then the entry named by ConnectionEntryId. The same entry
        /// can appear twice, since nothing removes duplicates.
        /// </summary>
        public IReadOnlyList<ConnectionSettings> CreateConnectSettingsFromCommandLineArguments(CommandLineArguments arguments)
        {
            var list = new List<ConnectionSettings>();
            // A null argument set returns an empty list rather than null, so callers can always
            // enumerate the result.
            if (arguments == null)
            {
                return list;
            }

            if (arguments.HasValidConnectionParameters())
            {
                var newEntry = GetNewConnectionSettingsFromCommandLineArgs(arguments);

                if (newEntry != null)
                {
                    list.Add(newEntry);
                }
            }

            // Without autostart and without an entry id, the history model is not touched at all.
            if (!(arguments.IsAutostart || arguments.ConnectionEntryId != null))
            {
                return list;
            }

            var historyModel = SimpleIoc.Default.GetInstance<IConnectionEntriesModel>();
            if (arguments.IsAutostart)
            {
                var autostartEntries = historyModel.GetAutostartEntries();
                // A null or empty autostart collection adds nothing. Entries whose settings cannot
                // be built, which return null, are skipped.
                var autostartConnections = autostartEntries?
                                                .Count > 0
                                           ? autostartEntries
                                                .Select(GetConnectionSettingsFromEntry)
                                                .Where(x => x != null)
                                           : Enumerable.Empty<ConnectionSettings>();
                list.AddRange(autostartConnections);
            }

            if (arguments.ConnectionEntryId != null)
            {
                // An unknown id gives a null entry and adds nothing to the list.
                var entryById = historyModel.GetEntryById(arguments.ConnectionEntryId.Value);
                if (entryById != null)
                {
                    var newConnectionSettings = GetConnectionSettingsFromEntry(entryById);
                    if (newConnectionSettings != null)
                    {
                        list.Add(newConnectionSettings);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Blocks the calling thread until the credentials are converted. For a license file this
        /// includes reading the file, which can take up to the 30-second timeout in
        /// LoadLicenseFileContentAsync.
        /// </summary>
        public ConnectionSettings GetConnectionSettingsFromEntry(ConnectionEntry entry)
        {
            if (entry == null)
            {
                return null;
            }

            var loginCredentials = ConvertCredentialsAsync(entry.Credentials).Result;
            return new ConnectionSettings(entry, loginCredentials);
        }

        /// <summary>
        /// Only removes the unlocked features for the source and always reports success. Closing
        /// the data source itself is done elsewhere.
        /// </summary>
        public CloseResult CloseConnectionAsync(string sourceId)
        {
            SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>().RemoveUnlockedFeatures(sourceId);
            return CloseResult.FromSuccess();
        }

        /// <summary>
        /// Builds the arguments with the current UI language and the trend request interval from
        /// the app settings. It picks the transport in this priority: serial port, then IP address,
        /// then hostname.
        /// </summary>
        private static ConnectArguments GetConnectArguments(ConnectionSettings connectionSettings)
        {
            var settingsModel = SimpleIoc.Default.GetInstance<ISettingsModel>();
            var language = settingsModel.AppSettings.CultureSettings.UiCulture.ToLanguage();
            var requestInterval = TimeSpan.FromMilliseconds(settingsModel.AppSettings.TrendSystemSettings.RequestInterval);

            ConnectArgumentsBuilder builder;
            if (connectionSettings.SelectedSerialPort != null)
            {
                builder = new SerialConnectArgumentsBuilder(connectionSettings.BoilerControllerType, language, connectionSettings.SelectedSerialPort);
            }
            else if (connectionSettings.DeviceIpAddress != null)
            {
                // The network port is cast to int for the IPEndPoint. For direct Ethernet in DHCP
                // mode, this address was just set by the adapter setup.
                builder = new IpEndPointConnectArgumentsBuilder(connectionSettings.BoilerControllerType, language, new IPEndPoint(connectionSettings.DeviceIpAddress, (int)connectionSettings.NetworkPort));
            }
            else if (!string.IsNullOrWhiteSpace(connectionSettings.Hostname))
            {
                builder = new HostnameEndPointConnectArgumentsBuilder(connectionSettings.BoilerControllerType, language, connectionSettings.Hostname, connectionSettings.NetworkPort);
            }
            else
            {
                throw new ArgumentException("Configured connect arguments are invalid! Cannot create arguments parameter!");
            }

            // Every connect from here keeps the existing cache, since deleting it is always set to
            // false.
            builder.SetDoDeleteCache(false);
            builder.SetSynchronizeTime(connectionSettings.TimeSyncOption);
            builder.SetInitialDataServiceInterval(requestInterval);
            builder.SetLoginCredentials(connectionSettings.LoginCredentials);
            builder.SetDoIgnoreInvalidCredentials(connectionSettings.DoIgnoreInvalidCredentials);

            // The allowed serials are the devices allowed by the feature handler plus the
            // equipment IDs of the current license credentials. If that license has no equipment
            // IDs, the list is cleared and any controller is accepted.
            var allowedControllers = new List<string>();
            var allowedDevices = SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>().GetAllowedDevices();
            if (allowedDevices != null && allowedDevices.Any())
            {
                allowedControllers.AddRange(allowedDevices);
            }

            if (connectionSettings.LoginCredentials is LicenseCredentialsBase licenseCredentials)
            {
                if (licenseCredentials.LicenseContent.EquipmentIDs.Any())
                {
                    allowedControllers.AddRange(licenseCredentials.LicenseContent.EquipmentIDs);
                }
                else
                {
                    allowedControllers.Clear();
                }
            }

            // The check callback is added only when at least one allowed serial remains. With an
            // empty list the builder gets no callback, so no serial check is set up.
            if (allowedControllers.Any())
            {
                builder.SetValidControllerSerialsCallback(boilerInformation =>
                {
                    // Both IDs are formatted with the invariant culture so they compare to the
                    // stored strings. For example, allowed "1234" accepts a controller whose
                    // BoilerId or ManufacturerId is 1234.
                    var isBoilerIdAllowed = allowedControllers.Contains(boilerInformation.BoilerId.ToString(CultureInfo.InvariantCulture));
                    var isManufacturerIdAllowed = allowedControllers.Contains(boilerInformation.ManufacturerId.ToString(CultureInfo.InvariantCulture));

                    switch (connectionSettings.BoilerControllerType)
                    {
                        case BoilerControllerType.Ltc3200:
                        case BoilerControllerType.Sps4000:
                        case BoilerControllerType.Nxg:
                            return isBoilerIdAllowed || isManufacturerIdAllowed;
                        case BoilerControllerType.Unknown:
                            return true;
                        default:
                            // Any controller type not listed here makes the callback throw instead
                            // of accepting or rejecting it.
                            throw new ArgumentOutOfRangeException();
                    }
                });
            }

            return builder.Build();
        }

        /// <summary>
        /// Performs one connect attempt: open the data source, run the time and license checks,
        /// then unlock license file features. A failed or cancelled attempt returns its result and
        /// undoes the name mapping registered during the open.
        /// </summary>
        private async Task<ConnectResult> CreateConnectionInternalAsync(ConnectArguments connectArguments, ConnectionEntry connectionEntry, EventHandler<ConnectProgressEventArgs> progressEventHandler, CancellationToken cancellationToken)
        {
            progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.Connecting));

            string alreadyRegisteredConnection = null;

            ConnectResult result;
            try
            {
                result = await Task.Run(async () =>
                {
                    var languageManager = SimpleIoc.Default.GetInstance<ILanguageManager>();
                    var dataSrcManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();

                    // The callback runs once the connection exists. It records the connection id
                    // so a later failure can remove the custom name mapping, and it links the id
                    // to the history entry.
                    var openResult = await dataSrcManager.OpenConnectionAsync(connectArguments, languageManager, connection =>
                    {
                        alreadyRegisteredConnection = connection.ConnectionInfo.ConnectionId;
                        return SimpleIoc.Default.GetInstance<IConnectionEntriesModel>().RegisterCustomConnectionNameMapping(connection.ConnectionInfo.ConnectionId, connectionEntry);
                    }, progressEventHandler, cancellationToken).ConfigureAwait(false);

                    if (!openResult.WasSuccessful)
                    {
                        return openResult;
                    }

                    var boilerConnection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(openResult.DataSourceInfo.SourceId);
                    progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.CheckingTime));
                    // A null result from the time checks means there is no objection, so the
                    // successful open result is used.
                    var timeLicenseValidation = await HandleTimeLicenseChecksAsync(connectArguments.SynchronizeTime, boilerConnection, dataSrcManager, progressEventHandler, cancellationToken).ConfigureAwait(true) ?? openResult;
                    if (!timeLicenseValidation.WasSuccessful)
                    {
                        // Any failed or reconnect-required check closes the data source again.
                        // Because of this, the retry in CreateConnectionAsync starts from a closed
                        // connection.
                        await dataSrcManager.CloseDataSourceAsync(boilerConnection.ConnectionInfo.ConnectionId, true, true).ConfigureAwait(false);
                    }

                    return timeLicenseValidation;
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                result = ConnectResult.FromError(ConnectResultCode.Cancelled);
            }
            catch (ObjectDisposedException)
            {
                result = ConnectResult.FromError(ConnectResultCode.Cancelled);
            }

            // The null check also covers a cancellation that happens before the mapping callback
            // ran, where alreadyRegisteredConnection is still null.
            if (result == null || !result.WasSuccessful)
            {
                if (alreadyRegisteredConnection != null)
                {
                    SimpleIoc.Default.GetInstance<IConnectionEntriesModel>().RemoveCustomConnectionNameMapping(alreadyRegisteredConnection);
                }

                return result;
            }

            // Only LicenseFileCredentials unlock features here. Other credential types return the
            // result unchanged.
            if (!(connectArguments.LoginCredentials is LicenseFileCredentials licenseFileCredentials))
            {
                return result;
            }

            var featureHandler = SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>();

            var loadedLicense = FileHandling.ReadLicense(licenseFileCredentials.LicenseFileContent);
            // An unreadable license leaves the connection open without unlocking any features.
            if (loadedLicense == null)
            {
                return result;
            }

            var unlockedFeatures = loadedLicense?.Visualization4.GetLicensedFeatures();
            featureHandler.AddUnlockedFeatures(result.DataSourceInfo.SourceId, unlockedFeatures, loadedLicense?.Visualization4.EquipmentIDs, loadedLicense?.User);

            return result;
        }

        /// <summary>
        /// Returns null when nothing blocks the connection, or an error result otherwise.
        /// RequiresAutoReconnect asks CreateConnectionAsync to reconnect once after the controller
        /// clock was changed.
        /// </summary>
        private async Task<ConnectResult> HandleTimeLicenseChecksAsync(ConnectArguments.TimeSyncOption timeSyncOption, IBoilerConnection boilerConnection, IDataSourceManager dataSrcManager, EventHandler<ConnectProgressEventArgs> progressEventHandler, CancellationToken cancellationToken)
        {
            ConnectResult timeLicenseValidation = null;
            switch (timeSyncOption)
            {
                case ConnectArguments.TimeSyncOption.SyncTimeOfController:
                    // When the controller time cannot be read, null is returned, so the connection
                    // goes ahead without a time check.
                    var response = await boilerConnection.GetSystemDateTimeAsync(new GetSystemDateTimeRequest(cancellationToken)).ConfigureAwait(true);
                    if (!response.WasSuccessful)
                    {
                        Logger.Default().Error($"[{nameof(ConnectionEstablishmentModel)}.{nameof(HandleTimeLicenseChecksAsync)}] Failed to fetch target system time!");
                        return null;
                    }

                    var controllerTime = response.DateTime;
                    controllerTime = controllerTime.ToUniversalTime();
                    // Both times are compared in UTC. Example: controller at 10:03 and PC at 10:00
                    // gives 3 minutes, which is more than 1, so the user is asked. A 30-second gap
                    // passes silently.
                    if (Math.Abs(controllerTime.Subtract(DateTime.UtcNow).TotalMinutes) > MAX_TIME_SYNC_DIFF_MINUTES)
                    {
                        var vm = new GenericDialogViewModel(ViewLocalizationManager.Instance.TXT_LOGIN_ERR_TIME_MISMATCH_TITLE, Severity.Warning, ViewLocalizationManager.Instance.TXT_LOGIN_ERR_TIME_MISMATCH_DESCRIPTION, System.Windows.MessageBoxButton.YesNo);
                        var result = await SimpleIoc.Default.GetInstance<IDialogController>().ShowDialogAsync(vm).ConfigureAwait(true);

                        switch (result)
                        {
                            // Confirming writes the PC's local time to the controller. The result
                            // is read by blocking on the task, and a non-success status gives
                            // TimeDifference.
                            case DialogResult.OK:
                                progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.SynchronizeTime));
                                var dateTime = DateTime.Now;

                                var timestampResponse = boilerConnection.SetSystemDateTimeAsync(new SetSystemDateTimeRequest(dateTime, cancellationToken));
                                if (timestampResponse.Result.StatusCode != ResponseState.StatusCode.Success)
                                {
                                    timeLicenseValidation = ConnectResult.FromError(ConnectResultCode.TimeDifference);
                                    _Logger.Warn($"Failed to synchronize time");
                                }
                                else
                                {
                                    controllerTime = timestampResponse.Result.DateTime;
                                    // The time echoed by the controller is compared with the sent
                                    // time. A gap of more than one minute in this direction is
                                    // reported as TimeDifference.
                                    if ((controllerTime.ToUniversalTime() - dateTime.ToUniversalTime()).TotalMinutes > MAX_TIME_SYNC_DIFF_MINUTES)
                                    {
                                        timeLicenseValidation = ConnectResult.FromError(ConnectResultCode.TimeDifference);
                                        _Logger.Warn($"Synced time does not match: Sent {dateTime.ToLongTimeString()}, Received {response.DateTime.ToLongTimeString()}");
                                    }
                                }

                                // since the time was changed, we need to retrieve the logs from the previous date for successful reconnection
                                if (LiveTrendDataSource.DoesHandleTimeDifference(boilerConnection.ConnectionInfo.ControllerType))
                                {
                                    // This return replaces any TimeDifference result set just
                                    // above, so for these controller types the reconnect is
                                    // requested even when the sync failed.
                                    return ConnectResult.FromError(ConnectResultCode.RequiresAutoReconnect);
                                }

                                break;
                            // Declining the sync still allows the connection if the controller
                            // time passes the license cross check.
                            case DialogResult.Cancel:
                                timeLicenseValidation = await ValidateLicenseWithControllerTimeAsync(boilerConnection, dataSrcManager, cancellationToken).ConfigureAwait(true);
                                break;
                            default:
                                // Any other dialog result rejects the connection as a time
                                // difference.
                                timeLicenseValidation = ConnectResult.FromError(ConnectResultCode.TimeDifference);
                                break;
                        }
                    }

                    break;
                case ConnectArguments.TimeSyncOption.NoSync:
                    break;
                case ConnectArguments.TimeSyncOption.JustValidate:
                    // Only validates the license against the controller time, without offering to
                    // change it.
                    timeLicenseValidation = await ValidateLicenseWithControllerTimeAsync(boilerConnection, dataSrcManager, cancellationToken).ConfigureAwait(true);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            return timeLicenseValidation;
        }

        /// <summary>
        /// Returns null when the controller time is acceptable. It returns TimeDifference when the
        /// time cannot be read or fails the cross check, and in the failure case it closes the data
        /// source first.
        /// </summary>
        private static async Task<ConnectResult> ValidateLicenseWithControllerTimeAsync(IBoilerConnection boilerConnection, IDataSourceManager dataSrcManager, CancellationToken cancellationToken)
        {
            var response = await boilerConnection.GetSystemDateTimeAsync(new GetSystemDateTimeRequest(cancellationToken)).ConfigureAwait(true);
            if (!response.WasSuccessful)
            {
                Logger.Default().Error($"[{nameof(ConnectionEstablishmentModel)}.{nameof(ValidateLicenseWithControllerTimeAsync)}] Failed to fetch target system time!");
                return ConnectResult.FromError(ConnectResultCode.TimeDifference);
            }

            if (LicenseTimeCrossCheck(response))
            {
                return null;
            }

            await dataSrcManager.CloseDataSourceAsync(boilerConnection.ConnectionInfo.ConnectionId, false, true).ConfigureAwait(true);
            return ConnectResult.FromError(ConnectResultCode.TimeDifference);
        }

        /// <summary>
        /// Passes if the controller time is within one minute of local time. Otherwise it passes
        /// only if the software license is Valid at the controller's time, so a clock gap is
        /// tolerated as long as the license would still hold then.
        /// </summary>
        private static bool LicenseTimeCrossCheck(GetSystemDateTimeResponse response)
        {
            if (Math.Abs(response.DateTime.Subtract(DateTime.Now).TotalMinutes) <= MAX_TIME_SYNC_DIFF_MINUTES)
            {
                return true;
            }

            var licenseHandler = SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>();
            return (licenseHandler.CheckLicense(response.DateTime) == LicenseResult.Valid);
        }

        /// <summary>
        /// Builds a fresh history entry from the settings. Credentials are stored only when
        /// DoSaveCredentials is set. Returns null when neither a serial, IP or hostname form fits.
        /// </summary>
        private ConnectionEntry CreateConnectionEntry(ConnectionSettings connectSettings)
        {
            if (connectSettings == null)
            {
                throw new ArgumentNullException(nameof(connectSettings));
            }

            var credentials = ConvertCredentials(connectSettings.DoSaveCredentials ? connectSettings.LoginCredentials : null);

            // Legacy mode is stored with the serial port only, even if an address is also set.
            if (connectSettings.ConnectMode == ConnectionType.Legacy)
            {
                return new ConnectionEntry(connectSettings.BoilerControllerType, connectSettings.ConnectMode, credentials, connectSettings.SelectedSerialPort);
            }

            if (connectSettings.DeviceIpAddress != null)
            {
                // Direct Ethernet entries also store the adapter mode, netmask and interface, so
                // the same adapter setup can be rebuilt from history. Convert.ToUInt16 throws
                // OverflowException for ports above 65535.
                return connectSettings.ConnectMode == ConnectionType.IpDirect
                    ? new ConnectionEntry(connectSettings.BoilerControllerType, connectSettings.ConnectMode, credentials, connectSettings.DeviceIpAddress, Convert.ToUInt16(connectSettings.NetworkPort), connectSettings.DirectEthernetSettings.DirectEthernetType, connectSettings.DirectEthernetSettings.DirectEthernetNetmask, connectSettings.DirectEthernetSettings.DirectEthernetInterface)
                    : new ConnectionEntry(connectSettings.BoilerControllerType, connectSettings.ConnectMode, credentials, connectSettings.DeviceIpAddress, Convert.ToUInt16(connectSettings.NetworkPort));
            }

            if (!string.IsNullOrWhiteSpace(connectSettings.Hostname))
            {
                return new ConnectionEntry(connectSettings.BoilerControllerType, connectSettings.ConnectMode, credentials, connectSettings.Hostname, connectSettings.NetworkPort);
            }

            _Logger.Error("Failed to convert connect arguments to connection entry. History will not be saved/updated.");
            return null;
        }

        /// <summary>
        /// Copies the transport fields of a newly built entry into the existing one, keeping its
        /// identity, name and other fields. Because credentials are copied too, an update without
        /// DoSaveCredentials clears the stored credentials.
        /// </summary>
        private void UpdateConnectionEntry(ConnectionEntry entry, ConnectionSettings connectSettings)
        {
            if (entry == null)
            {
                throw new ArgumentNullException(nameof(entry));
            }

            if (connectSettings == null)
            {
                throw new ArgumentNullException(nameof(connectSettings));
            }

            var changedEntry = CreateConnectionEntry(connectSettings);
            if (changedEntry == null)
            {
                _Logger.Error("Cannot update entry. Result was null.");
                return;
            }

            entry.ConnectionType = changedEntry.ConnectionType;
            entry.SerialPort = changedEntry.SerialPort;
            entry.Address = changedEntry.Address;
            entry.DirectEthernetInterface = changedEntry.DirectEthernetInterface;
            entry.DirectEthernetType = changedEntry.DirectEthernetType;
            entry.DirectEthernetNetmask = changedEntry.DirectEthernetNetmask;
            entry.Hostname = changedEntry.Hostname;
            entry.Port = changedEntry.Port;
            entry.Credentials = changedEntry.Credentials;
        }

        /// <summary>
        /// Converts login credentials to their stored form. A user-and-password pair is stored with
        /// the password as a plain string. License files are stored by path, not by content.
        /// </summary>
        private static Credentials ConvertCredentials(LoginCredentials credentials)
        {
            if (credentials == null)
            {
                return null;
            }

            if (credentials is UserCodeCredentials userCodeCredentials)
            {
                return new Credentials(userCodeCredentials.UserCode);
            }

            if (credentials is UserAndPasswordCredentials userCredentials)
            {
                return new Credentials(userCredentials.User, userCredentials.Password.ToPlainString());
            }

            // Checked before LicenseFileCredentials, so an object that matches both types is
            // stored as the application license kind.
            if (credentials is ProgramLicenseFileCredentials)
            {
                return new Credentials(Credentials.Type.ApplicationLicense);
            }

            if (credentials is LicenseFileCredentials licenseFileCredentials)
            {
                return new Credentials(licenseFileCredentials.LicenseFilePath);
            }

            return null;
        }

        /// <summary>
        /// Reverses ConvertCredentials. A user code kind without a value, or an unknown kind, gives
        /// null. License files are read from the stored path again, so a moved or deleted file
        /// gives null.
        /// </summary>
        private static async Task<LoginCredentials> ConvertCredentialsAsync(Credentials credentials)
        {
            if (credentials == null)
            {
                return null;
            }

            switch (credentials.CredentialsType)
            {
                case Credentials.Type.UserCode:
                    if (credentials.UserCode.HasValue)
                    {
                        return new UserCodeCredentials(credentials.UserCode.Value);
                    }

                    break;
                case Credentials.Type.UserPasswordCombination:
                    return new UserAndPasswordCredentials(credentials.UserName, credentials.UserPassword);
                case Credentials.Type.ApplicationLicense:
                    return new ProgramLicenseFileCredentials();
                case Credentials.Type.LicenseFile:
                    return await LoadLicenseFileContentAsync(credentials.LicenseFilePath).ConfigureAwait(false);
                default:
                    return null;
            }

            return null;
        }

        private static IPAddress FindUsableDirectIpAddress(DirectEthernetSettings settings, IPAddress targetIp)
        {
            var ipNetwork = IPNetwork.Parse(targetIp.ToString(), (byte)settings.DirectEthernetNetmask);

            IPAddress ipTemp;

            if (ipNetwork.Usable == 2)
            {
                ipTemp = targetIp.Equals(ipNetwork.FirstUsable) ? ipNetwork.LastUsable : ipNetwork.FirstUsable;
            }
            else
            {
                // ReSharper disable once PossibleNullReferenceException
                ipTemp = ipNetwork.Network;
                // Starts at the network address and steps up one address at a time. It stops at
                // the first address that is neither the network address nor the target.
                while (ipNetwork.Contains(ipTemp))
                {
                    if (!ipNetwork.Network.Equals(ipTemp) && !targetIp.Equals(ipTemp))
                    {
                        break;
                    }

                    ipTemp = IPNetwork.ToIPAddress(IPNetwork.ToBigInteger(ipTemp) + 1, ipTemp.AddressFamily);
                }
            }

            return ipTemp;
        }

        /// <summary>
        /// Returns the first candidate that overlaps none of the used networks, keeping the
        /// candidates' order, or null if every candidate overlaps.
        /// </summary>
        private static IPNetwork FindNonOverlappingNetwork(IEnumerable<IPNetwork> ipNetworks, IReadOnlyCollection<IPNetwork> list)
        {
            foreach (var possibleNetwork in ipNetworks)
            {
                if (list.Any(usedNetwork => possibleNetwork.Overlap(usedNetwork)))
                {
                    continue;
                }

                return possibleNetwork;
            }

            return null;
        }

        /// <summary>
        /// Chooses a free /30 link network for DHCP mode. Addresses on the chosen adapter itself
        /// are ignored, because that adapter is about to be reconfigured. Every other adapter's
        /// unicast address counts as used.
        /// </summary>
        private static IPNetwork FindUsableDirectDhcpIpAddress(DirectEthernetInterface directEthernetInterface)
        {
            var usedNetworks = new List<IPNetwork>();
            foreach (var networkInterface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.GetPhysicalAddress().Equals(directEthernetInterface.PhysicalAddress))
                {
                    continue;
                }

                foreach (var unicast in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    usedNetworks.Add(IPNetwork.Parse(unicast.Address.ToString(), (byte)unicast.PrefixLength));
                }
            }

            // 16384 is 2^(30-16), the number of /30 subnets in a /16. Blocks with more subnets
            // grow the list beyond this.
            var possibleNetworks = new List<IPNetwork>(16384);

            // The library's reserved C block is tried first, then the B block, then the A block.
            // Each is split into /30 networks, which have two usable addresses each.
            possibleNetworks.AddRange(IPNetwork.IANA_CBLK_RESERVED1.Subnet(30));
            var foundnetwork = FindNonOverlappingNetwork(possibleNetworks, usedNetworks);
            if (foundnetwork != null)
            {
                return foundnetwork;
            }

            possibleNetworks.Clear();
            possibleNetworks.AddRange(IPNetwork.IANA_BBLK_RESERVED1.Subnet(30));
            foundnetwork = FindNonOverlappingNetwork(possibleNetworks, usedNetworks);
            if (foundnetwork != null)
            {
                return foundnetwork;
            }

            possibleNetworks.Clear();
            possibleNetworks.AddRange(IPNetwork.IANA_ABLK_RESERVED1.Subnet(30));
            foundnetwork = FindNonOverlappingNetwork(possibleNetworks, usedNetworks);

            // Null here means all three blocks overlap networks in use.
            // SetupDirectEthernetConnectionDhcp then receives a null network.
            return foundnetwork;
        }

        /// <summary>
        /// Runs on the thread pool because the address change blocks. Any exception from the setup
        /// helpers surfaces when the returned task is awaited.
        /// </summary>
        private static Task SetupDirectEthernetConnectionAsync(ConnectionSettings settings)
        {
            return Task.Run(() =>
            {
                var directEthernetSettings = settings.DirectEthernetSettings;
                switch (directEthernetSettings.DirectEthernetType)
                {
                    case DirectEthernetType.Dhcp:
                        // DHCP mode overwrites the device address in the settings. The controller
                        // is expected at the last usable address of the chosen /30.
                        settings.DeviceIpAddress =
                            SetupDirectEthernetConnectionDhcp(FindUsableDirectDhcpIpAddress(directEthernetSettings.DirectEthernetInterface), directEthernetSettings);
                        break;
                    case DirectEthernetType.IpPortSettings:
                        SetupDirectEthernetConnectionStatic(directEthernetSettings, settings.DeviceIpAddress);
                        break;
                    case DirectEthernetType.ResetToDhcpClient:
                        SetupDirectEthernetConnectionReset(directEthernetSettings);
                        break;
                    default:
                        throw new InvalidOperationException($"Direct ethernet connection type '{nameof(directEthernetSettings.DirectEthernetType)}' is not supported!");
                }
            });
        }

        /// <summary>
        /// Gives the adapter the first usable address of the network and starts a DHCP server, with
        /// the controller at the last usable address. For example, in a /30 whose usable addresses
        /// are .1 and .2, the PC takes .1 and the controller .2.
        /// </summary>
        private static IPAddress SetupDirectEthernetConnectionDhcp(IPNetwork dhcpNetwork, DirectEthernetSettings setting)
        {
            var (successful, code, reason) = AddressChanger.SetNewAddress(new IpSettings
            {
                DirectEthernetInterface = setting.DirectEthernetInterface,
                Mask = (DirectEthernetNetmask)dhcpNetwork.Cidr,
                IpAddress = dhcpNetwork.FirstUsable,
                TargetIpAddress = dhcpNetwork.LastUsable,
                StartDhcpd = true
            }, s =>
            {
                // The two callbacks only forward AddressChanger's messages and errors to the log,
                // prefixed with the method name.
                Logger.Default().Info($"[{nameof(SetupDirectEthernetConnectionDhcp)}] {s}");
                return null;
            }, (s, e) =>
            {
                Logger.Default().Error($"[{nameof(SetupDirectEthernetConnectionDhcp)}] {s}", e);
                return null;
            });
            // A failed change throws, which CreateConnectionAsync catches and turns into the error
            // dialog and reset question.
            if (!successful)
            {
                throw new Exception($"Failed to setup DHCP server for direct ethernet: code={code} reason={reason}");
            }

            return dhcpNetwork.LastUsable;
        }

        /// <summary>
        /// Keeps the user's target address and netmask, and gives the adapter the address chosen by
        /// FindUsableDirectIpAddress without starting a DHCP server.
        /// </summary>
        private static void SetupDirectEthernetConnectionStatic(DirectEthernetSettings settings, IPAddress targetIpAddress)
        {
            var (successful, code, reason) = AddressChanger.SetNewAddress(new IpSettings
            {
                DirectEthernetInterface = settings.DirectEthernetInterface,
                Mask = settings.DirectEthernetNetmask,
                IpAddress = FindUsableDirectIpAddress(settings, targetIpAddress),
                TargetIpAddress = targetIpAddress,
                StartDhcpd = false
            }, s =>
            {
                Logger.Default().Info($"[{nameof(SetupDirectEthernetConnectionStatic)}] {s}");
                return null;
            }, (s, e) =>
            {
                Logger.Default().Error($"[{nameof(SetupDirectEthernetConnectionStatic)}] {s}", e);
                return null;
            });
            if (!successful)
            {
                throw new Exception($"Failed to configure static IP for direct ethernet: code={code} reason={reason}");
            }
        }

        /// <summary>
        /// Passes no addresses and no DHCP server, which is the request for putting the adapter
        /// back to DHCP client mode.
        /// </summary>
        private static void SetupDirectEthernetConnectionReset(DirectEthernetSettings settings)
        {
            var (successful, code, reason) = AddressChanger.SetNewAddress(new IpSettings
            {
                DirectEthernetInterface = settings.DirectEthernetInterface,
                IpAddress = null,
                TargetIpAddress = null,
                StartDhcpd = false
            }, s =>
            {
                Logger.Default().Info($"[{nameof(SetupDirectEthernetConnectionReset)}] {s}");
                return null;
            }, (s, e) =>
            {
                Logger.Default().Error($"[{nameof(SetupDirectEthernetConnectionReset)}] {s}", e);
                return null;
            });
            if (!successful)
            {
                throw new Exception($"Failed to reset IP from direct ethernet: code={code} reason={reason}");
            }
        }

        /// <summary>
        /// Turns explicit command-line connection parameters into settings. It returns null when
        /// the address, mode, controller type or credentials cannot be used, and disposes the
        /// partly built settings in the credential and exception cases.
        /// </summary>
        private ConnectionSettings GetNewConnectionSettingsFromCommandLineArgs(CommandLineArguments arguments)
        {
            if (arguments == null)
            {
                return null;
            }

            var newSettings = new ConnectionSettings();

            try
            {
                if (!string.IsNullOrWhiteSpace(arguments.ComPort))
                {
                    newSettings.SelectedSerialPort = arguments.ComPort;
                }

                if (!string.IsNullOrWhiteSpace(arguments.IpOrHostName))
                {
                    // Uri.CheckHostName sorts the text into a DNS name, IPv4 or IPv6. Any other
                    // kind, such as Basic or Unknown, is rejected.
                    var hostNameType = Uri.CheckHostName(arguments.IpOrHostName);
                    switch (hostNameType)
                    {
                        case UriHostNameType.Dns:
                            {
                                newSettings.Hostname = arguments.IpOrHostName;
                                break;
                            }
                        case UriHostNameType.IPv6:
                        case UriHostNameType.IPv4:
                            {
                                if (IPAddress.TryParse(arguments.IpOrHostName, out var newIpAddress))
                                {
                                    newSettings.DeviceIpAddress = newIpAddress;
                                }
                                else
                                {
                                    _Logger.Error($"Failed to parse IP address '{arguments.IpOrHostName}'");
                                    return null;
                                }

                                break;
                            }
                        default:
                            _Logger.Error($"Address type ({hostNameType}) not supported for ethernet connections!");
                            return null;
                    }
                }

                if (arguments.Port != null)
                {
                    newSettings.NetworkPort = arguments.Port.Value;
                }

                // The command line offers only serial, serial over Ethernet and REST. Direct
                // Ethernet cannot be started this way.
                switch (arguments.ConnectionMode)
                {
                    case ConnectionModeEnum.Serial:
                        newSettings.ConnectMode = ConnectionType.Legacy;
                        break;
                    case ConnectionModeEnum.SerialOverEthernet:
                        newSettings.ConnectMode = ConnectionType.LegacyOverEthernet;
                        break;
                    case ConnectionModeEnum.Rest:
                        newSettings.ConnectMode = ConnectionType.IpOverNetwork;
                        break;
                    default:
                        return null;
                }

                switch (arguments.ControllerType)
                {
                    case ControllerTypeEnum.Ltc3200:
                        newSettings.BoilerControllerType = BoilerControllerType.Ltc3200;
                        break;
                    case ControllerTypeEnum.Sps4000:
                        newSettings.BoilerControllerType = BoilerControllerType.Sps4000;
                        break;
                    case ControllerTypeEnum.Nxg:
                        newSettings.BoilerControllerType = BoilerControllerType.Nxg;
                        break;
                    default:
                        return null;
                }

                // Credentials are taken in this priority: license file path, then user name with
                // password (both non-blank), then user code. Conversion blocks on the async
                // loader.
                if (!string.IsNullOrWhiteSpace(arguments.LoginLicenseFilePath))
                {
                    newSettings.LoginCredentials = ConvertCredentialsAsync(
                        new Credentials(arguments.LoginLicenseFilePath)).Result;
                }
                else if (!string.IsNullOrWhiteSpace(arguments.LoginUserName)
                         && !string.IsNullOrWhiteSpace(arguments.LoginUserPassword))
                {
                    newSettings.LoginCredentials = ConvertCredentialsAsync(new Credentials(arguments.LoginUserName, arguments.LoginUserPassword)).Result;
                }
                else if (arguments.LoginUserCode != null)
                {
                    newSettings.LoginCredentials = ConvertCredentialsAsync(new Credentials(arguments.LoginUserCode.Value)).Result;
                }

                // Command-line connections always need credentials. A license file that fails to
                // load also ends here, because the loader returns null.
                if (newSettings.LoginCredentials == null)
                {
                    newSettings.Dispose();
                    return null;
                }

                return newSettings;
            }
            catch (Exception ex)
            {
                _Logger.Error("Failed to convert command line args to connect settings.", ex);
                newSettings.Dispose();
            }

            return null;
        }

        /// <summary>
        /// Reads the file as UTF-8 with a 30-second limit and keeps the text as a read-only secure
        /// string together with the path. A blank path, a timeout or any read error is logged and
        /// gives null.
        /// </summary>
        public static async Task<LoginCredentials> LoadLicenseFileContentAsync(string licenseFilePath)
        {
            if (string.IsNullOrWhiteSpace(licenseFilePath))
            {
                Logger.Default().Warn("Tried to load a license file with an empty path.");
            }
            else
            {
                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    var loadedText = (await File.ReadAllTextAsync(licenseFilePath, System.Text.Encoding.UTF8, cts.Token).ConfigureAwait(false)).ToSecureString();
                    loadedText.MakeReadOnly();
                    return new LicenseFileCredentials(loadedText, licenseFilePath);
                }
                catch (Exception ex)
                {
                    Logger.Default().Error("Failed to load license file.", ex);
                }
            }

            return null;
        }

        /// <summary>
        /// Enables auto-logout when keep-logon is gone and disables it when keep-logon appears.
        /// Otherwise it leaves the manager as it is, so repeated events cause no extra calls.
        /// </summary>
        private void FeatureManagerOnUnlockedFeaturesChanged()
        {
            var keepLogon = SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>().IsKeepLogon;

            if (!keepLogon && !_AutoLogoutManager.IsEnabled)
            {
                _AutoLogoutManager.Enable();
            }
            else if (keepLogon && _AutoLogoutManager.IsEnabled)
            {
                _AutoLogoutManager.Disable();
            }
        }

        /// <summary>
        /// Only license credentials are checked, against the current local time. Valid and
        /// ValidNoVisuPermission pass. Each other result maps to a specific license connect code,
        /// with InvalidContent as the fallback.
        /// </summary>
        private bool DoCheckLicenseCredentials(LoginCredentials credentials, out ConnectResultCode connectResultCode)
        {
            if (credentials is not LicenseCredentialsBase licenseCredentials)
            {
                connectResultCode = ConnectResultCode.Success;
                return true;
            }

            // isStation comes from reading the license file and is passed on to the license check.
            var loadedLicense = FileHandling.ReadLicense(licenseCredentials.LicenseFileContent, out var isStation);

            var checkResult = loadedLicense.CheckLicense(isStation, DateTime.Now, true, true);
            if (checkResult is not LicenseResult.Valid and not LicenseResult.ValidNoVisuPermission)
            {
                _Logger.Warn($"[{nameof(ConnectionEstablishmentModel)}.{nameof(DoCheckLicenseCredentials)}] License credentials validation failed: {checkResult}");

                ConnectResultCode licenseConnectResult;
                switch (checkResult)
                {
                    case LicenseResult.NotLoaded:
                        licenseConnectResult = ConnectResultCode.LoginLicenseLoadFailed;
                        break;
                    case LicenseResult.Invalid:
                        licenseConnectResult = ConnectResultCode.LoginLicenseInvalidContent;
                        break;
                    case LicenseResult.Expired:
                        licenseConnectResult = ConnectResultCode.LoginLicenseExpired;
                        break;
                    case LicenseResult.ValidNotAllowed:
                        licenseConnectResult = ConnectResultCode.LoginLicenseNotAllowedDomainRestriction;
                        break;
                    default:
                        licenseConnectResult = ConnectResultCode.LoginLicenseInvalidContent;
                        break;
                }

                connectResultCode = licenseConnectResult;
                return false;
            }

            connectResultCode = ConnectResultCode.Success;
            return true;
        }

        /// <summary>
        /// Disposes the auto-logout manager and removes the handler added in the constructor.
        /// Without this, the feature handler would keep this instance reachable.
        /// </summary>
        public void Dispose()
        {
            _AutoLogoutManager?.Dispose();
            SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>().OnUnlockedFeaturesChanged -= FeatureManagerOnUnlockedFeaturesChanged;
        }
    }
}
