/*
 * Controls an OPC UA server plugin for the application. The server runs only while both the
 * licensed OPC UA feature and the OPC UA enabled setting are on, and it restarts when the OPC UA
 * settings change while it runs. Initialize subscribes to settings, license and data-source events
 * and checks the status once; ShutdownAsync unsubscribes and stops the server. Start and stop
 * share one semaphore and create or clear the single plugin instance held in a field. Each boiler
 * connection is added to the running server together with its mapping settings, which are saved as
 * an XML file in that connection's cache directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using Common.Settings;
using Common.Util;
using Communication.Common.Caching;
using Communication.Connection;
using Communication.Manager;
using Communication.Plugin;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Plugin.OPC.Server;
using Plugin.OPC.Server.Configuration;
using Plugin.OPC.Server.Util;
using Visualization.App.Model.Common.DataSources.Events;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Plugins.OpcServer.Config;
using Visualization.App.Model.Plugins.OpcServer.IO;
using Visualization.App.Model.Settings;
using Visualization.App.ViewModel.Dialog.Generic;


namespace Visualization.App.Model.Plugins.OpcServer
{
    /// <summary>
    /// Implements the data-source listener so that connections added or removed while the server
    /// runs are mirrored into the plugin.
    /// </summary>
    internal class OpcUaPluginManager : IOpcUaPluginManager, IDataSourceAsyncEventListener, IDisposable
    {
        /// <summary>
        /// Combined with each connection's cache directory, so every connection has its own saved
        /// settings file.
        /// </summary>
        private const string SAVED_CONFIG_FILENAME = "opc_config.xml";

        private readonly ILog _Logger = Logging.Logger.Default();
        /// <summary>
        /// A count of one admits only one start or stop at a time, because CheckOpcUaServerStatus
        /// launches them as background tasks that could otherwise interleave.
        /// </summary>
        private readonly SemaphoreSlim _StartStopSemaphore = new SemaphoreSlim(1, 1);

        private CDE.MVVM.Command.IErrorHandler _ErrorHandler;
        /// <summary>
        /// Null while the server is stopped and after a start that failed on an address already in
        /// use; several methods copy it into a local before using it.
        /// </summary>
        private Plugin.OPC.Server.IOpcServerPlugin _OpcUaServerPlugin;

        private bool _IsRunning;
        public bool IsRunning
        {
            get
            {
                return _IsRunning;
            }
            // Raises OnIsRunningChanged only on a real change, so setting the same value twice
            // notifies nobody.
            private set
            {
                if (value == _IsRunning)
                {
                    return;
                }

                _IsRunning = value;
                OnIsRunningChanged?.Invoke(value);
            }
        }

        /// <summary>
        /// Both properties fall back to false and zero while no plugin exists.
        /// </summary>
        public bool HasStaticNodeConfigurationError => _OpcUaServerPlugin?.HasStaticNodeConfigurationError ?? false;
        public long ConnectedClients => _OpcUaServerPlugin?.ConnectedClients ?? 0;

        public event Action<bool> OnIsRunningChanged;
        public event EventHandler<ConnectedClientsChangedEventArgs> OnConnectedClientsChanged;
        public event Action<bool> OnHasStaticConfigurationErrorsChanged;


        /// <summary>
        /// A null handler is accepted and only logged, and background failures then have no
        /// handler. Events are subscribed before the status check, which may start the server in
        /// the background if the feature and the setting are already on.
        /// </summary>
        public void Initialize(CDE.MVVM.Command.IErrorHandler errorHandler)
        {
            _Logger.Info($"[OpcUaPluginManager.Initialize]");

            _ErrorHandler = errorHandler;
            if (_ErrorHandler == null)
            {
                _Logger.Info($"[OpcUaPluginManager.Initialize] Initialize without error handler.");
            }

            SubscribeToEvents(true);
            CheckOpcUaServerStatus(false);
        }


        public async Task ShutdownAsync()
        {
            _Logger.Info($"[OpcUaPluginManager.ShutdownAsync]");

            // Unsubscribing first keeps settings or license changes from starting the server again
            // while it shuts down; unlike the background stops, this stop is awaited.
            SubscribeToEvents(false);
            if (IsRunning)
            {
                await StopOpcServerAsync()
                    .ConfigureAwait(false);
            }

            _ErrorHandler = null;
        }


        /// <summary>
        /// A null argument falls back to the current port from the application settings with the
        /// fixed URL suffix.
        /// </summary>
        public string GetServerUrl(OpcServerAddressSettings settings)
        {
            if (settings == null)
            {
                settings = GetServerAddressSettings();
            }

            return PathUtil.GetBaseUrl(settings);
        }


        /// <summary>
        /// Prefers the node path that the plugin reports for this connection; if there is no plugin
        /// or it reports none, a default URL is built from the current address settings.
        /// </summary>
        public string GetServerUrl(IBoilerConnection connection, bool doIncludeStaticValuesPath = false)
        {
            OpcServerAddressSettings settingsDto = GetServerAddressSettings();

            IOpcServerPlugin plugin = _OpcUaServerPlugin;
            if (plugin != null && plugin.TryGetConnectionNodePath(connection, doIncludeStaticValuesPath, out string basicNodeUrl))
            {
                return basicNodeUrl;
            }

            return PathUtil.GetDefaultConnectionUrl(settingsDto, connection, doIncludeStaticValuesPath);
        }


        /// <summary>
        /// Only a null connection throws. The method returns false when the server is not running,
        /// when no plugin exists, or when the plugin throws, which is logged. Null settings are
        /// only logged and are passed on as a null configuration.
        /// </summary>
        public async Task<bool> ApplyServerSettingsAsync(IBoilerConnection connection, ExtendedOpcServerSettings settings)
        {
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            if (settings == null)
            {
                _Logger.Warn($"[OpcUaPluginManager.ApplyServerSettingsAsync] Passed null settings!");
            }

            if (!IsRunning)
            {
                _Logger.Warn($"[OpcUaPluginManager.ApplyServerSettingsAsync] OPC plugin not running!");
                return false;
            }

            try
            {
                IOpcServerPlugin plugin = _OpcUaServerPlugin;
                if (plugin != null)
                {
                    // Mapping configurations are keyed by the connection id, while the saved file
                    // location comes from the cache key.
                    string connectionId = connection.ConnectionInfo.ConnectionId;
                    Plugin.OPC.Server.Configuration.StaticNodesConfiguration config = settings?.ToStaticNodesConfigurationDto();

                    bool success = await plugin.ApplyMappingConfigurationAsync(connectionId, config).ConfigureAwait(false);
                    if (success)
                    {
                        _Logger.Info($"[OpcUaPluginManager.ApplyServerSettingsAsync] Applied new configuration.");
                    }
                    else
                    {
                        _Logger.Error($"[OpcUaPluginManager.ApplyServerSettingsAsync] Failed to apply new configuration.");
                    }

                    return success;
                }
            }
            catch (Exception e)
            {
                _Logger.Error($"[OpcUaPluginManager.ApplyServerSettingsAsync] Failed to apply configuration.", e);
            }

            return false;
        }


        /// <summary>
        /// Writes the settings to the connection's cache file without applying them;
        /// ApplyServerSettingsAsync applies them separately. Null settings give a NothingToExport
        /// result, and exceptions become an exception result instead of being thrown.
        /// </summary>
        public async Task<ExportResult> SaveServerSettingsAsync(IBoilerConnection connection, ExtendedOpcServerSettings settings)
        {
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            if (settings == null)
            {
                return ExportResult.FromError(ExportResultCode.NothingToExport, new ArgumentNullException(nameof(settings)));
            }

            try
            {
                string cacheDir = CacheDirectoryUtil.GetCacheDirectory(connection.ConnectionInfo.CacheKey);
                string filePath = Path.Combine(cacheDir, SAVED_CONFIG_FILENAME);

                OpcServerSettingsXmlSerializer serializer = new OpcServerSettingsXmlSerializer();
                ExportResult exportResult = await serializer.SerializeAsync(settings, filePath).ConfigureAwait(false);
                _Logger.Debug($"[OpcUaPluginManager.SaveServerSettingsAsync] Export: {exportResult.ResultCode}");

                if (!exportResult.WasSuccessful)
                {
                    _Logger.Error($"[OpcUaPluginManager.SaveServerSettingsAsync] Failed to save configuration: {exportResult.ResultCode}");
                    return exportResult;
                }

                return ExportResult.FromSuccess();
            }
            catch (Exception e)
            {
                _Logger.Error($"[OpcUaPluginManager.SaveServerSettingsAsync] Failed to save configuration.", e);
                return ExportResult.FromException(e);
            }
        }


        /// <summary>
        /// Returns null when no file exists, when the import fails, or when anything throws, so
        /// callers read null as no saved settings and pass a null configuration on.
        /// </summary>
        public async Task<ExtendedOpcServerSettings> LoadSavedServerSettingsAsync(IBoilerConnection connection)
        {
            try
            {
                string cacheDir = CacheDirectoryUtil.GetCacheDirectory(connection.ConnectionInfo.CacheKey);
                string filePath = Path.Combine(cacheDir, SAVED_CONFIG_FILENAME);

                if (!File.Exists(filePath))
                {
                    // Nothing to load, return defaults:
                    return null;
                }

                OpcServerSettingsXmlDeserializer deserializer = new OpcServerSettingsXmlDeserializer();
                (ImportResult importResult, ExtendedOpcServerSettings loadedSettings) = await deserializer.DeserializeAsync(filePath, false, true).ConfigureAwait(false);

                if (importResult.WasSuccessful)
                {
                    return loadedSettings;
                }
                else
                {
                    _Logger.Error($"[OpcUaPluginManager.LoadSavedServerSettingsAsync] Failed to load configuration: {importResult.ResultCode}");
                }
            }
            catch (Exception e)
            {
                _Logger.Error($"[OpcUaPluginManager.LoadSavedServerSettingsAsync] Failed to load configuration.", e);
            }

            return null;
        }


        public IReadOnlyList<string> GetStaticConfigurationErrorConnectionIds()
        {
            // Gives an empty list instead of null while no plugin exists.
            return _OpcUaServerPlugin?.GetStaticConfigurationErrorConnectionIds() ?? new List<string>(0);
        }


        // ==========================================================================
        // Boiler connection handling

        public Task<bool> OnDataSourceAddedAsync(DataSourceAddedEventArgs eventArgs)
        {
            // Only connections are handled, and only while the server runs; connections that exist
            // at start are added by StartOpcServerAsync. The work runs in the background, so the
            // event source gets true at once without waiting for the plugin.
            if (IsRunning && eventArgs.IsConnection)
            {
                IBoilerConnectionsManager connectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
                IBoilerConnection conn = connectionsManager.GetConnection(eventArgs.SourceInfo.SourceId);

                TaskUtilities.FireAndForgetSafeAsync(Task.Run(async () =>
                                                              {
                                                                  try
                                                                  {
                                                                      IDataExchangePlugin plugin = _OpcUaServerPlugin;

                                                                      await plugin.AddConnectionAsync(conn)
                                                                                  .ConfigureAwait(false);

                                                                      // Send config from last session to newly added connection:
                                                                      Plugin.OPC.Server.Configuration.StaticNodesConfiguration config = (await LoadSavedServerSettingsAsync(conn).ConfigureAwait(false))?.ToStaticNodesConfigurationDto();

                                                                      // The saved mapping is applied after the connection
                                                                      // is added, the same order StartOpcServerAsync uses.
                                                                      await _OpcUaServerPlugin.ApplyMappingConfigurationAsync(conn.ConnectionInfo.ConnectionId, config)
                                                                                              .ConfigureAwait(false);
                                                                  }
                                                                  catch (Exception e)
                                                                  {
                                                                      _Logger.Error($"Failed to add connection to OPC-UA server.");

                                                                      if (_ErrorHandler != null)
                                                                      {
                                                                          await _ErrorHandler.HandleErrorAsync(e)
                                                                                             .ConfigureAwait(false);
                                                                      }
                                                                  }
                                                              }),
                                                    _ErrorHandler);
            }

            return Task.FromResult(true);
        }


        /// <summary>
        /// Nothing is needed before removal; the work happens in OnDataSourceRemoveAsync.
        /// </summary>
        public Task OnDataSourceRemoveRequestAsync(DataSourceRemoveRequestedEventArgs eventArgs)
        {
            return Task.CompletedTask;
        }


        /// <summary>
        /// Removes the connection by source id while the server runs. Failures are logged and
        /// handed to the error handler instead of being thrown to the data-source manager.
        /// </summary>
        public async Task OnDataSourceRemoveAsync(DataSourceRemoveEventArgs eventArgs)
        {
            if (IsRunning && eventArgs.IsConnection)
            {
                try
                {
                    IDataExchangePlugin plugin = _OpcUaServerPlugin;

                    await plugin.RemoveConnectionAsync(eventArgs.SourceInfo.SourceId)
                                .ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    _Logger.Error($"Failed to remove connection from OPC-UA server.");

                    if (_ErrorHandler != null)
                    {
                        await _ErrorHandler.HandleErrorAsync(e)
                                           .ConfigureAwait(false);
                    }
                }
            }
        }


        // ==========================================================================
        // Dispose

        public void Dispose()
        {
            // Does not stop the server; ShutdownAsync is the call that stops it.
            _StartStopSemaphore.SafeDispose();
            _ErrorHandler = null;
        }


        // ==========================================================================
        // Private helpers

        private void SubscribeToEvents(bool doSubscribe)
        {
            IApplicationSettings settings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings;
            ILicensedFeaturesHandler featureHandler = SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>();
            IDataSourceManager dataSourceHandler = SimpleIoc.Default.GetInstance<IDataSourceManager>();

            // Handlers are always removed first, so calling this with true twice never subscribes
            // them twice.
            settings.OnOpcUaSettingsChanged -= OnOpcUaAppSettingsChanged;
            featureHandler.OnUnlockedFeaturesChanged -= OnUnlockedFeaturesChanged;
            if (doSubscribe)
            {
                settings.OnOpcUaSettingsChanged += OnOpcUaAppSettingsChanged;
                featureHandler.OnUnlockedFeaturesChanged += OnUnlockedFeaturesChanged;
                dataSourceHandler.SubscribeToEvents(this);
            }
            else
            {
                dataSourceHandler.UnsubscribeFromEvents(this);
            }
        }


        /// <summary>
        /// License changes only start or stop the server and never restart it.
        /// </summary>
        private void OnUnlockedFeaturesChanged()
        {
            CheckOpcUaServerStatus(false);
        }


        private void OnOpcUaAppSettingsChanged()
        {
            // A settings change also restarts a running server, so a new port or new credentials
            // take effect.
            CheckOpcUaServerStatus(true);
        }


        /// <summary>
        /// Handles three cases: the server should run and does not, so it starts; it should not run
        /// and does, so it stops; or the settings changed while it should run and does, so it stops
        /// and starts. Anything else does nothing. Each action runs as a background task with the
        /// error handler, so this method returns before IsRunning changes.
        /// </summary>
        private void CheckOpcUaServerStatus(bool didSettingsChange)
        {
            bool shouldServerBeEnabled = ShouldOpcUaServerBeEnabled();

            if (shouldServerBeEnabled && !IsRunning)
            {
                TaskUtilities.FireAndForgetSafeAsync(Task.Run(async () =>
                                                              {
                                                                  await StartOpcServerAsync().ConfigureAwait(false);
                                                              }),
                                                     _ErrorHandler);
            }
            else if (!shouldServerBeEnabled && IsRunning)
            {
                TaskUtilities.FireAndForgetSafeAsync(Task.Run(async () =>
                                                              {
                                                                  await StopOpcServerAsync().ConfigureAwait(false);
                                                              }),
                                                     _ErrorHandler);
            }

            else if (didSettingsChange & shouldServerBeEnabled && IsRunning)
            {
                TaskUtilities.FireAndForgetSafeAsync(Task.Run(async () =>
                                                              {
                                                                  Logging.Logger.Default().Info("[OpcUaPluginManager.CheckOpcUaServerStatus] Restarting the server due the authentication credentials change.");
                                                                  // The stop clears the plugin, so the following start
                                                                  // builds a new one with the current address and
                                                                  // credentials.
                                                                  await StopOpcServerAsync().ConfigureAwait(false);
                                                                  await StartOpcServerAsync().ConfigureAwait(false);
                                                              }),
                                                     _ErrorHandler);
            }
        }



        /// <summary>
        /// Needs both the licensed feature and the user setting; if either is false, the server
        /// stays down or is brought down.
        /// </summary>
        private static bool ShouldOpcUaServerBeEnabled()
        {
            IApplicationSettings settings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings;
            ILicensedFeaturesHandler featureHandler = SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>();

            return featureHandler.IsOpcUaRead && settings.OpcUaSettings.IsOpcUaServerEnabled;
        }


        /// <summary>
        /// Holds the semaphore for the whole start, including adding every existing connection, so
        /// a stop waits until the start is complete.
        /// </summary>
        private async Task StartOpcServerAsync()
        {
            _Logger.Info($"[StartOpcServerAsync]");

            try
            {
                await _StartStopSemaphore.WaitAsync()
                                         .ConfigureAwait(false);

                // Creates the plugin instance only once; it is reused until StopOpcServerAsync
                // or a start failing on an address in use clears it.
                if (_OpcUaServerPlugin == null)
                {
                    // Port and credentials are read only here, when a new plugin is built; later
                    // changes reach the server only through a restart.
                    Plugin.OPC.Server.Configuration.OpcServerSettings settings = new OpcServerSettings()
                                                                                 {
                                                                                     AddressSettings = GetServerAddressSettings(),
                                                                                     Credentials = GetServerCredentialSettings(),
                                                                                 };

                    ASCIIEncoding encoding = new ASCIIEncoding();
                    string keyText = "AES_KEY_PLACEHOLDER";
                    byte[] keyBytes = encoding.GetBytes(keyText);
                    // Swaps the case of each letter. The mask 0b11011111 clears bit 5, so 'a'
                    // (0x61) and 'A' (0x41) both compare as 0x41 and pass the A–Z check. XOR with
                    // 32 then flips that bit, turning 'a' into 'A' and 'A' into 'a'. Other bytes
                    // are left as they are.
                    for (int i = keyText.Length - 1; i >= 0; i--)
                    {
                        if ((keyBytes[i] & 0b11011111) <= 'Z' && (keyBytes[i] & 0b11011111) >= 'A')
                        {
                            keyBytes[i] ^= 32; // toggle small/caps
                        }
                    }

                    string decryptedText = AesOperation.DecryptString(
                        encoding.GetString(keyBytes), "ENCRYPTED_PLUGIN_PASSWORD_PLACEHOLDER");

                    // The decrypted text is reversed character by character before it becomes the
                    // plugin password. The SecureString is disposed when this block ends, right
                    // after the plugin is built and its events are hooked.
                    using (SecureString securePassword = string.Join(string.Empty, decryptedText.Reverse()).ToSecureString())
                    {
                        _OpcUaServerPlugin = new OpcServerPlugin(securePassword, settings);
                        _OpcUaServerPlugin.OnHasStaticConfigurationErrorsChanged += ServerPluginOnHasStaticConfigurationErrorsChanged;
                        _OpcUaServerPlugin.OnConnectedClientsChanged += ServerPluginOnConnectedClientsChanged;
                    }
                }

                // Languages
                ILanguageManager languageManager = SimpleIoc.Default.GetInstance<ILanguageManager>();

                // Values are formatted through the shared ValueConversionUtilProxy, which follows
                // the current UI culture.
                await _OpcUaServerPlugin.StartAsync(languageManager, ValueConversionUtilProxy.Instance())
                                        .ConfigureAwait(false);

                // Set as soon as the server has started, before the existing connections are
                // added.
                IsRunning = true;

                // Add any existing connections to the OPC server:
                IBoilerConnectionsManager connectionsHandler = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();

                // Each connection is added and then given its saved mapping, or null if nothing
                // was saved. An exception from any step ends the loop, leaving the remaining
                // connections out.
                foreach ((string _, IBoilerConnection connection) in connectionsHandler.AvailableConnections)
                {
                    await _OpcUaServerPlugin.AddConnectionAsync(connection)
                                            .ConfigureAwait(false);

                    // Send settings from last session to newly added connection:
                    Plugin.OPC.Server.Configuration.StaticNodesConfiguration config = (await LoadSavedServerSettingsAsync(connection).ConfigureAwait(false))?.ToStaticNodesConfigurationDto();

                    await _OpcUaServerPlugin.ApplyMappingConfigurationAsync(connection.ConnectionInfo.ConnectionId, config)
                                            .ConfigureAwait(false);
                }
            }
            catch (SocketException e)
                when (e.SocketErrorCode == SocketError.AddressAlreadyInUse)
            {
                // Only this socket error is caught here. Any other exception leaves the method
                // after the finally releases the semaphore and reaches the background task's error
                // handler, and IsRunning keeps its value.
                _Logger.Warn($"Attempted to start OPC server with an address that is already in use.");

                // Cleared so the next start builds a new plugin with the current address.
                _OpcUaServerPlugin.OnConnectedClientsChanged -= ServerPluginOnConnectedClientsChanged;
                _OpcUaServerPlugin.OnHasStaticConfigurationErrorsChanged -= ServerPluginOnHasStaticConfigurationErrorsChanged;
                _OpcUaServerPlugin = null;

                // The user is warned in a dialog; if no dialog controller is registered, only the
                // log entry remains.
                string title = ViewLocalizationManager.Instance.DIAG_OPC_SERVER_ERROR_TITLE;
                string msg = ViewLocalizationManager.Instance.DIAG_OPC_SERVER_ERROR_MSG_ALREADY_IN_USE;
                GenericDialogViewModel viewModel = GenericDialogViewModel.FromWarning(title, msg).Build();

                IDialogController dialogController = SimpleIoc.Default.GetInstance<IDialogController>();
                if (dialogController != null)
                {
                    await dialogController.ShowDialogAsync(viewModel)
                                          .ConfigureAwait(false);
                }
            }
            finally
            {
                // Released on every path out of the try, so the next start or stop is not blocked.
                _StartStopSemaphore.Release();
            }
        }


        /// <summary>
        /// Only the port comes from settings; the suffix is fixed, so the path part of the server
        /// URL never changes.
        /// </summary>
        private static OpcServerAddressSettings GetServerAddressSettings()
        {
            IOpcUaSettings settings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings.OpcUaSettings;

            return new OpcServerAddressSettings()
                   {
                       ServerPort = settings.OpcUaServerPort,
                       UrlSuffix = "visu",
                   };
        }


        [SuppressMessage("ReSharper", "InconsistentlySynchronizedField")]
        private static System.Net.NetworkCredential GetServerCredentialSettings()
        {
            IOpcUaSettings settings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings.OpcUaSettings;

            return new System.Net.NetworkCredential
                   {
                       UserName = settings.OpcUaServerUsername,
                       SecurePassword = settings.OpcUaServerPassword,
                   };
        }


        /// <summary>
        /// Waits for any running start to finish first. If no plugin exists, the field is still
        /// cleared and IsRunning is left unchanged.
        /// </summary>
        private async Task StopOpcServerAsync()
        {
            _Logger.Info($"[StopOpcServerAsync]");

            try
            {
                await _StartStopSemaphore.WaitAsync()
                                         .ConfigureAwait(false);

                if (_OpcUaServerPlugin != null)
                {
                    await _OpcUaServerPlugin.StopAsync(true)
                                            .ConfigureAwait(false);

                    // Mark as not running before clearing plugin instance (to prevent raising events):
                    IsRunning = false;

                    // Unhooking keeps the dropped plugin from raising further events into this
                    // manager.
                    _OpcUaServerPlugin.OnConnectedClientsChanged -= ServerPluginOnConnectedClientsChanged;
                    _OpcUaServerPlugin.OnHasStaticConfigurationErrorsChanged -= ServerPluginOnHasStaticConfigurationErrorsChanged;
                }

                _OpcUaServerPlugin = null;
            }
            finally
            {
                _StartStopSemaphore.Release();
            }
        }


        private void ServerPluginOnConnectedClientsChanged(object sender, ConnectedClientsChangedEventArgs e)
        {
            // Forwards the plugin's event unchanged, with the plugin as sender.
            OnConnectedClientsChanged?.Invoke(sender, e);
        }


        private void ServerPluginOnHasStaticConfigurationErrorsChanged(bool hasErrors)
        {
            // Forwards the plugin's error flag to this manager's listeners.
            OnHasStaticConfigurationErrorsChanged?.Invoke(hasErrors);
        }
    }
}
