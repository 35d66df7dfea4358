using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common.Data;
using Common.Util;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Trend.Db;
using Trend.Db.Dao;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport;
using Logging;
using Visualization.App.Model.Settings;
using Visualization.App.Model.TrendSystem.Config;
using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.Model.TrendSystem.IO.Export;
using Visualization.App.Model.TrendSystem.Manager;
using Visualization.App.Model.TrendSystem.Service;
using Visualization.App.Model.TrendSystem.Source;
using Common.Settings;

namespace Visualization.App.Model.TrendSystem
{
    /// <summary>
    /// Default implementation of the <see cref="ITrendModel"/>
    /// </summary>
    internal class TrendModel : AbstractMultiSourceModel, ITrendModel
    {
        private readonly ILog _Logger = Logger.Default();
        
        /// <summary>
        /// Locking object for the <see cref="_Handles"/> field.
        /// </summary>
        private readonly object _HandlesLock = new object();
        
        /// <summary>
        /// Locking object for the <see cref="_DataSources"/> field.
        /// </summary>
        private readonly object _DataSourcesLock = new object();
        
        /// <summary>
        /// Locking object for the <see cref="_SourceIdLookupTable"/>.
        /// </summary>
        private readonly object _SourceIdLookupTableLock = new object();
        
        /// <summary>
        /// Backing field for <see cref="RequestInterval"/>
        /// </summary>
        private TimeSpan _BackingFieldRequestInterval = TimeSpan.MinValue;

        /// <summary>
        /// List of all currently open trend instance handles.
        /// </summary>
        private readonly List<TrendSystemHandle> _Handles;

        /// <summary>
        /// Dictionary with all known trend data sources. <seealso cref="OnSourceAddedInternalAsync"/>
        /// </summary>
        private readonly Dictionary<string, ITrendDataSource> _DataSources;

        /// <summary>
        /// Lookup table, because the controller can create more than one data source.
        /// First is info source id, second the constant value.
        /// </summary>
        private readonly Dictionary<string, string> _SourceIdLookupTable;

        /// <summary>
        /// Initializes a new instance of the <see cref="TrendModel"/> class.
        /// </summary>
        public TrendModel()
        {
            _Handles = new List<TrendSystemHandle>();
            _DataSources = new Dictionary<string, ITrendDataSource>();
            _SourceIdLookupTable = new Dictionary<string, string>();
        }

        #region Model-Source methods

        /// <summary>
        /// Handles the addition of a new multi data source like a PLC or controller.
        /// </summary>
        /// <param name="sourceInfo">The source info of the new data source.</param>
        /// <returns><c>True</c> if successful.</returns>
        protected override async Task<bool> OnSourceAddedInternalAsync(AbstractDataSourceInfo sourceInfo)
        {
            var mappedConstantId = sourceInfo.SourceId;

            lock (_SourceIdLookupTableLock)
            {
                if (sourceInfo.SourceType == global::Common.DataSourceType.ConnectedBoiler)
                {
                    var instance = SimpleIoc.Default.GetInstance<Communication.Manager.IBoilerConnectionsManager>();

                    var controller = instance.GetConnection(sourceInfo.SourceId);

                    if (controller == null)
                    {
                        _Logger.Error("Connection was null while trying to get primary source ID.");
                    }
                    else
                    {
                        var cacheKey = controller.ConnectionInfo.CacheKey;

                        mappedConstantId =
                            $"src_{cacheKey.BoilerNumber}_{cacheKey.BoilerSoftwareVersion.Major}.{cacheKey.BoilerSoftwareVersion.Minor}.{cacheKey.BoilerSoftwareVersion.Build}.{cacheKey.BoilerSoftwareVersion.Revision}";
                        // A new connection takes the global request interval here, because the
                        // RequestInterval setter only reaches connections that already exist.
                        controller.DataService.RequestInterval = RequestInterval;
                    }
                }
                
                // Dictionary.Add throws if this source id is already mapped, so a second add for
                // the same id fails before any trend source is created. Non-controller sources and
                // controllers without a connection map to their own source id.
                _SourceIdLookupTable.Add(sourceInfo.SourceId, mappedConstantId);
            }

            // This must run after the lookup entry is added, because
            // InitializeTrendDataSourceAsync resolves the constant id through GetConstantSourceId.
            var source = await InitializeTrendDataSourceAsync(sourceInfo).ConfigureAwait(false);

            if (source == null)
            {
                return false;
            }

            lock (_HandlesLock)
            {
                foreach (var handle in _Handles)
                {
                    // A handle only receives sources whose type equals the type its loader service
                    // is interested in.
                    if (source.DataSourceInfo.SourceType == handle.LoaderService.SourceTypesOfInterest)
                    {
                        handle.LoaderService.AddAvailableSource(source);
                    }
                }
            }

            // Open configuration models learn about the new source's trend lines under the
            // constant id, not the connection's source id.
            if (!UpdateConfigurationModels(source, mappedConstantId))
            {
                _Logger.Error("Failed to update existing trend configuration models with new trend data source.");
            }

            if (sourceInfo.SourceType == global::Common.DataSourceType.ConnectedBoiler)
            {
                if (sourceInfo is LiveDataSourceInfo liveDataSourceInfo)
                {
                    var trendExportManager = SimpleIoc.Default.GetInstance<IAutoTrendExportManager>();
                    trendExportManager.OnSourceAdded(liveDataSourceInfo, source);
                }
            }

            return true;
        }

        /// <summary>
        /// Handles the removal of an existing multi data source like a PLC or controller.
        /// </summary>
        /// <param name="sourceInfo">The source info of the existing data source.</param>
        /// <returns><c>True</c> if successful.</returns>
        protected override Task<bool> OnSourceRemoveInternalAsync(AbstractDataSourceInfo sourceInfo)
        {
            string constantId = null;
            
            lock (_SourceIdLookupTableLock)
            {
                // An unknown source id counts as removed successfully, so repeated removal calls
                // do nothing and return true.
                if (_SourceIdLookupTable.ContainsKey(sourceInfo.SourceId))
                {
                    constantId = _SourceIdLookupTable[sourceInfo.SourceId];
                    _SourceIdLookupTable.Remove(sourceInfo.SourceId);
                }
            }

            if (constantId == null)
            {
                return Task.FromResult(true);
            }

            ITrendDataSource trendDataSource = null;

            lock (_DataSourcesLock)
            {
                if (_DataSources.ContainsKey(constantId))
                {
                    trendDataSource = _DataSources[constantId];
                    // The source is disposed and unsubscribed while _DataSourcesLock is held, so
                    // no other caller can fetch it from the dictionary after disposal.
                    trendDataSource.Dispose();
                    trendDataSource.OnAvailableValuesChanged -= SourceOnAvailableValuesChanged;
                    _DataSources.Remove(constantId);
                }
                else
                {
                    _Logger.Warn($"Could not remove trend source for {sourceInfo}. No source instance found.");
                }
            }

            // The auto export manager is told about the removal even when no trend source instance
            // was found for the controller.
            if (sourceInfo.SourceType == global::Common.DataSourceType.ConnectedBoiler)
            {
                var trendExportManager = SimpleIoc.Default.GetInstance<IAutoTrendExportManager>();
                trendExportManager.OnSourceRemove(sourceInfo.SourceId);
            }
            
            // If no source instance was found, there is nothing to withdraw from the open handles.
            if (trendDataSource == null)
            {
                return Task.FromResult(true);
            }
            
            lock (_HandlesLock)
            {
                foreach (var instance in _Handles)
                {
                    instance.LoaderService.RemoveAvailableSource(trendDataSource);
                }
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// Handles the request for removal of an existing multi data source like a PLC or controller.
        /// </summary>
        /// <param name="sourceInfo">The source info of the existing data source.</param>
        /// <returns><c>True</c> if successful.</returns>
        protected override Task<bool> OnSourceRemoveRequestedAsync(AbstractDataSourceInfo sourceInfo)
        {
            return Task.FromResult(true);
        }

        #endregion

        #region Interface ITrendStorage

        /// <summary>
        /// Event that occurs when a trend data source has changed the available values.
        /// </summary>
        public event EventHandler<AvailableValuesChangedEventArgs> OnAvailableValuesChanged;
        
        /// <summary>
        /// Gets or sets the request interval in milliseconds in which new values are requested from the PLC.
        /// This is a global setting and will be applied to all existing trend sources.
        /// </summary>
        public TimeSpan RequestInterval
        {
            get
            {
                // TimeSpan.MinValue marks "not loaded yet". The first read takes the value from
                // the app settings, which store it as milliseconds.
                if (_BackingFieldRequestInterval == TimeSpan.MinValue)
                {
                    var settingsModel = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings;
                    _BackingFieldRequestInterval = TimeSpan.FromMilliseconds(settingsModel.TrendSystemSettings.RequestInterval);
                }

                return _BackingFieldRequestInterval;
            }
            set
            {
                // Setting the same value again returns early, so connections are not touched and
                // settings are not saved.
                if (_BackingFieldRequestInterval.Equals(value))
                {
                    return;
                }

                _BackingFieldRequestInterval = value;
                _Logger.Info($"Updating request interval to {_BackingFieldRequestInterval.TotalMilliseconds} ms for all connections.");

                var manager = SimpleIoc.Default.GetInstance<Communication.Manager.IBoilerConnectionsManager>();
                foreach (var (key, connection) in manager.AvailableConnections)
                {
                    connection.DataService.RequestInterval = _BackingFieldRequestInterval;
                }

                var settings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings;

                // The interval is written back as whole milliseconds. Convert.ToInt32 rounds to
                // the nearest value, so 1500.6 ms is stored as 1501.
                settings.TrendSystemSettings.RequestInterval = Convert.ToInt32(_BackingFieldRequestInterval.TotalMilliseconds);
                settings.SaveSettings();
            }
        }

        /// <summary>
        /// Creates a new trend system handle.
        /// </summary>
        /// <param name="sourceId">The source identifier.</param>
        /// <returns>A new instance of the <see cref="TrendSystemHandle"/> class.</returns>
        /// <exception cref="KeyNotFoundException">Did not find a matching trend data source while initializing the trend system.</exception>
        /// <exception cref="Exception">Failed to initialize trend configuration.</exception>
        public TrendSystemHandle CreateHandle(string sourceId)
        {
            // This returns null for an unknown source id. A null id then fails in TryGetValue with
            // an ArgumentNullException, not with the KeyNotFoundException below.
            var constantSourceId = GetConstantSourceId(sourceId);
            
            ITrendDataSource primaryDataSource;

            lock (_DataSourcesLock)
            {
                if (!_DataSources.TryGetValue(constantSourceId, out primaryDataSource))
                {
                    throw new KeyNotFoundException(
                        "Did not find a matching trend data source while initializing the trend system.");
                }
            }

            /*
             * After we now have our primary source, we can create the configuration based on:
             * - Source ID
             */

            List<int> activeInstances;

            lock (_HandlesLock)
            {
                // Handles are grouped by the source id the caller passed in, not by the constant
                // id, so the index counts views per connection.
                activeInstances = _Handles
                    .Where(x => x.PrimarySourceId.Equals(sourceId))
                    .Select(x => x.InstanceIndex)
                    .OrderBy(x => x)
                    .ToList();
            }

            var instanceIndex = -1;
            
            // The lowest free instance index is reused. For open indices [0,1,3] the result is 2;
            // for [0,1,2] the loop finds no gap and the next step gives 3.
            for (int i = 0; i < activeInstances.Count; i++)
            {
                if (activeInstances[i] != i)
                {
                    instanceIndex = i;
                    break;
                }
            }

            if (instanceIndex == -1)
            {
                instanceIndex = activeInstances.Count;
            }
            
            if (!InitializeTrendConfigurationModel(primaryDataSource, instanceIndex, out var configurationModel))
            {
                throw new Exception("Failed to initialize trend configuration.");
            }

            var serviceInstance = CreateNewTrendDataService(primaryDataSource);

            // The handle subscribes to its own disposal before it is listed, so closing a view
            // always tries to remove it from _Handles.
            var newHandle = new TrendSystemHandle(sourceId, configurationModel, serviceInstance, instanceIndex);
            newHandle.OnDisposing += OnTrendSystemHandleDisposing;

            // The index is chosen under one lock and the handle is added under another, so two
            // parallel calls for the same source can get the same index.
            lock (_HandlesLock)
            {
                _Handles.Add(newHandle);
            }

            return newHandle;
        }

        /// <summary>
        /// Called when a existing trend system handle is being disposed.
        /// Makes sure the event handlers and removes the handle from the internal cache.
        /// </summary>
        /// <param name="handle">The handle.</param>
        private void OnTrendSystemHandleDisposing(TrendSystemHandle handle)
        {
            // Unsubscribing first means a second disposal of the same handle does not call this
            // method again.
            handle.OnDisposing -= OnTrendSystemHandleDisposing;

            bool removalSuccessful;

            lock (_HandlesLock)
            {
                removalSuccessful = _Handles.Remove(handle);
            }

            if (!removalSuccessful)
            {
                _Logger.Warn("Did not find a matching handle in the internal cached collection while it was being disposed.");
            }
        }

        /// <summary>
        /// Fetches an existing configuration model.<br />
        /// Only available for <see cref="global::Common.DataSourceType.ConnectedBoiler"/> at the moment.
        /// </summary>
        /// <param name="constantSourceId">The constant source identifier.</param>
        /// <returns>
        /// The trend configuration model if <paramref name="constantSourceId"/> does exist as a data source and is no opened,
        /// <c>null</c> otherwise.
        /// </returns>
        public TrendTabsConfigurationModel GetConfigurationModel(string constantSourceId)
        {
            if (string.IsNullOrEmpty(constantSourceId))
            {
                return null;
            }

            lock (_HandlesLock)
            {
                // Only open views are searched, so a source without an open handle yields null.
                // The first matching view wins when there are several.
                return _Handles
                    .Select(x => x.ConfigurationModel)
                    .FirstOrDefault(x => x.PrimarySourceId.Equals(constantSourceId));
            }
        }
        
        /// <summary>
        /// Gets the constant identifier for a data source.
        /// </summary>
        /// <param name="sourceId">The information source identifier.</param>
        /// <returns>
        /// The constant identifier or <c>null</c> if no matching constant ID was found for the given <paramref name="sourceId"/>.
        /// </returns>
        public string GetConstantSourceId(string sourceId)
        {
            lock (_SourceIdLookupTableLock)
            {
                // A null sourceId throws here, because Dictionary.ContainsKey does not accept null
                // keys.
                if (_SourceIdLookupTable.ContainsKey(sourceId))
                {
                    return _SourceIdLookupTable[sourceId];
                }
            }

            return null;
        }

        /// <summary>
        /// Get's the source identifier for a given constant source identifier.<br />
        /// <b>WARNING: THIS DOES NOT RETURN THE SOURCE ID FOR INDEPENDENT PLCS.
        /// Since there is no ID translation for these available at the moment.</b>
        /// </summary>
        /// <param name="constantSourceId">The constant source identifier.</param>
        /// <returns>The source identifier or null if no matching source was found.</returns>
        public string GetSourceIdFromConstantId(string constantSourceId)
        {
            lock (_SourceIdLookupTableLock)
            {
                // This is a linear search over the values. When several source ids map to the same
                // constant id, the first pair found is returned.
                if (_SourceIdLookupTable.ContainsValue(constantSourceId))
                {
                    var pair = _SourceIdLookupTable.First(x => x.Value.Equals(constantSourceId));
                    return pair.Key;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets all available constant source identifiers.
        /// </summary>
        /// <returns> List of all available source identifiers. If no sources are available, the list may be empty.</returns>
        public IReadOnlyList<string> GetAllConstantSourceIds()
        {
            lock (_SourceIdLookupTableLock)
            {
                // The list is a copy taken under the lock, so later changes to the table do not
                // affect the caller.
                return _SourceIdLookupTable.Values.ToList().AsReadOnly();
            }
        }

        /// <summary>
        /// Gets all trend lines for the given source.
        /// </summary>
        /// <param name="constantSourceId">The constant source identifier.</param>
        /// <param name="mode">The mode.</param>
        /// <returns>A list of trend lines for the source or <c>null</c> if none could be fetched.</returns>
        public IReadOnlyList<ITrendLine> GetTrendLines(string constantSourceId, TrendLineFilter mode)
        {
            if (string.IsNullOrEmpty(constantSourceId))
            {
                return null;
            }

            ITrendDataSource source;

            lock (_DataSourcesLock)
            {
                if (!_DataSources.TryGetValue(constantSourceId, out source))
                {
                    return null;
                }
            }

            return source.GetTrendLines(mode);
        }
        
        /// <summary>
        /// Handles the property changed event for the <see cref="T:Common.DisplayConfiguration.Manager.IControllerConfigurationManager" />.
        /// Specifically the connected <see cref="P:Common.DisplayConfiguration.Manager.IControllerConfigurationManager.ControllerConfiguration" />.
        /// </summary>
        /// <param name="e">Information about the changed connection.</param>
        /// <returns>
        /// A <see cref="T:System.Threading.Tasks.Task" /> that represents the asynchronous operation.
        /// </returns>
        public async Task OnControllerConfigurationChangedAsync(Communication.Common.Client.ConfigurationChangedEventArgs e)
        {
            // The event args record which handlers have already processed them. This keeps the
            // reload from running twice for the same change.
            if (e.IsHandledBy(nameof(TrendModel)))
            {
                return;
            }
            
            var constantId = GetConstantSourceId(e.ConnectionId);

            if (string.IsNullOrEmpty(constantId))
            {
                _Logger.Fatal("[TrendModel.OnControllerConfigurationChangedAsync] Failed to fetch source ID.");
                return;
            }

            ITrendDataSource dataSource;

            lock (_DataSourcesLock)
            {
                _DataSources.TryGetValue(constantId, out dataSource);
            }
            
            if (dataSource is null)
            {
                _Logger.Fatal("[TrendModel.OnControllerConfigurationChangedAsync] Failed to fetch data source.");
                return;
            }

            // Only live sources can reload their trend lines. An imported source under this id is
            // logged and ignored.
            if (!(dataSource is LiveTrendDataSource liveDataSource))
            {
                _Logger.Fatal("[TrendModel.OnControllerConfigurationChangedAsync] Data source of unexpected type.");
                return;
            }
            

            // Trend lines must be reloaded before the configuration models are updated, or the
            // models would receive the old lines.
            await liveDataSource.ReloadAvailableTrendlinesAsync().ConfigureAwait(false);
            UpdateConfigurationModels(dataSource, constantId);
            
            // Raised from this model so listeners see the change even though the source itself
            // raised no event.
            SourceOnAvailableValuesChanged(this, new AvailableValuesChangedEventArgs(dataSource.DataSourceInfo));
            e.SetHandledBy(nameof(TrendModel));
        }

        /// <summary>
        /// Imports an existing trend.
        /// Primarily used for imports of recorded trends via <c>csv</c> export.
        /// </summary>
        /// <param name="filePath">The file path of the <c>csv</c> file.</param>
        /// <param name="progressEventHandler">The progress event handler.</param>
        /// <param name="cancellationToken">The cancellation token which can be used to cancel the operation.</param>
        /// <returns>
        /// A task with the result.
        /// </returns>
        public async Task<(ImportResult Result, IImportedDataSource ImportedSource)> ImportTrendAsync(string filePath,
            EventHandler<ProgressChangedEventArgs> progressEventHandler, CancellationToken cancellationToken)
        {
            if (!System.IO.File.Exists(filePath))
            {
                return (ImportResult.FromError(ImportResultCode.FileNotFound), null);
            }

            // Cancellation is checked only after the existence check, so a missing file reports
            // FileNotFound even when cancellation was already requested.
            cancellationToken.ThrowIfCancellationRequested();

            var (importResult, source) = await ImportedTrendDataSource.CreateFromFileAsync(filePath, progressEventHandler, cancellationToken).ConfigureAwait(false);

            if (!importResult.WasSuccessful)
            {
                return (importResult, null);
            }

            try
            {
                lock (_DataSourcesLock)
                {
                    // The imported source is stored under its own source id before
                    // ImportedSourceAddedAsync runs, because InitializeTrendDataSourceAsync
                    // expects to find it there.
                    _DataSources.Add(source.DataSourceInfo.SourceId, source);
                }

                // The base class runs OnSourceAddedInternalAsync from here, which maps the source
                // id to itself and updates the open views.
                if (!await ImportedSourceAddedAsync(source.DataSourceInfo).ConfigureAwait(false))
                {
                    throw new Exception("Failed to import trend!");
                }

                /*
                 * Hook free-events after.
                 * This does mean that the UI will not respond to this event,
                 * since the UI gets the list of available sources after this method has completed execution,
                 * thus already containing the new source.
                 */
                source.OnAvailableValuesChanged += SourceOnAvailableValuesChanged;

                return (importResult, source);
            }
            catch
            {
                // On failure the source is removed from _DataSources and disposed, and the exception
                // goes to the caller.
                if (source != null)
                {
                    lock (_DataSourcesLock)
                    {
                        if (_DataSources.TryGetValue(source.DataSourceInfo.SourceId, out var registered) &&
                            ReferenceEquals(registered, source))
                        {
                            _DataSources.Remove(source.DataSourceInfo.SourceId);
                        }
                    }
                }

                source?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Exports a trend to a <c>csv</c> formatted file.
        /// </summary>
        /// <param name="settings">The export settings.</param>
        /// <param name="configurationModel">The trend configuration model where the trends are visible.</param>
        /// <param name="progressEventHandler">The progress event handler.</param>
        /// <returns>
        /// A task with the result.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">
        /// settings
        /// or
        /// configurationModel
        /// </exception>
        public async Task<ExportResult> ExportTrendAsync(ExportSettings settings,
            TrendTabsConfigurationModel configurationModel, EventHandler<ProgressChangedEventArgs> progressEventHandler)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            if (configurationModel == null)
            {
                throw new ArgumentNullException(nameof(configurationModel));
            }

            using (var exporter = new TrendCsvExporter())
            {
                try
                {
                    // The progress handler is attached only for the length of this export and
                    // removed in finally, so the exporter keeps no reference to the caller.
                    if (progressEventHandler != null)
                    {
                        exporter.OnProgressChanged += progressEventHandler;
                    }

                    var dataProvider = GetTrendExportData(settings, configurationModel, out var trendConfiguration);
                    return await exporter.ExportAsync(settings, dataProvider, trendConfiguration, true).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    // Any failure while collecting data or exporting is returned as a result, not
                    // thrown. The argument checks above still throw.
                    return ExportResult.FromException(e);
                }
                finally
                {
                    if (progressEventHandler != null)
                    {
                        exporter.OnProgressChanged -= progressEventHandler;
                    }
                }
            }
        }

        /// <summary>
        /// Closes the data source identified by <paramref name="sourceId" />.
        /// </summary>
        /// <param name="sourceId">The source identifier.</param>
        /// <returns>
        /// <c>true</c> if the specified source identifier could be removed sucessfully, <c>false</c> otherwise.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">If <paramref name="sourceId"/> is <c>null</c> or empty.</exception>
        public bool CloseDataSource(string sourceId)
        {
            if (string.IsNullOrWhiteSpace(sourceId))
            {
                throw new ArgumentNullException(nameof(sourceId));
            }

            lock (_DataSourcesLock)
            {
                if (!_DataSources.TryGetValue(sourceId, out var dataSource))
                {
                    _Logger.Error("Tried to close trend data source, that was not available anymore.");
                    return false;
                }

                // The stored value is never null in this class, but disposal is guarded anyway.
                // The entry is removed regardless.
                if (dataSource != null)
                {
                    dataSource.Dispose();
                    dataSource.OnAvailableValuesChanged -= SourceOnAvailableValuesChanged;
                }

                _DataSources.Remove(sourceId);
            }

            return true;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Initializes the trend data source for the primary source.
        /// </summary>
        /// <param name="sourceInfo">The source information.</param>
        /// <exception cref="KeyNotFoundException">If the imported data source was not found.</exception>
        private async Task<ITrendDataSource> InitializeTrendDataSourceAsync(AbstractDataSourceInfo sourceInfo)
        {
            var mappedSourceId = GetConstantSourceId(sourceInfo.SourceId);

            ITrendDataSource primaryDataSource;

            if (sourceInfo.SourceType == global::Common.DataSourceType.ConnectedBoiler)
            {
                var instance = SimpleIoc.Default.GetInstance<Communication.Manager.IBoilerConnectionsManager>();

                var connection = instance.GetConnection(sourceInfo.SourceId);

                // GetConnection may return null here, and CreateLiveDataSourceAsync then throws an
                // ArgumentNullException.
                primaryDataSource = await CreateLiveDataSourceAsync(connection, mappedSourceId).ConfigureAwait(false);
            }
            else
            {
                // Do not add imported trend sources here.
                // The imported trend source will only be since they can always be uniquely identified by their channel.
                lock (_DataSourcesLock)
                {
                    // Imported sources must already be in the dictionary, because ImportTrendAsync
                    // adds them before this runs.
                    if (!_DataSources.ContainsKey(mappedSourceId))
                    {
                        throw new KeyNotFoundException("Imported trend data source not found!");
                    }

                    primaryDataSource = _DataSources[mappedSourceId];
                }

                return primaryDataSource;
            }

            lock (_DataSourcesLock)
            {
                // Add throws if the constant id already has a source, for example when two
                // connections share a boiler number and software version.
                _DataSources.Add(mappedSourceId, primaryDataSource);
            }

            _Logger.Debug($"Added trend data source {sourceInfo}");

            return primaryDataSource;
        }

        private async Task<ITrendDataSource> CreateLiveDataSourceAsync(
            Communication.Connection.IBoilerConnection connection, string constantSourceId)
        {
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            // The DAO may be null when the recording database could not be created. It is passed
            // on unchanged.
            var dao = await CreateTrendDaoForConnection(connection).ConfigureAwait(false);

            var source = new LiveTrendDataSource(dao, connection, constantSourceId);
            var result = await source.InitializeAsync().ConfigureAwait(false);
            // The source subscribes even when initialization failed. The source is still returned
            // and registered, and the failure is only logged.
            source.OnAvailableValuesChanged += SourceOnAvailableValuesChanged;

            if (!result)
            {
                _Logger.Error("Failed to initialize live trend data source!");
            }

            return source;
        }

        /// <summary>
        /// Event handler for <see cref="ITrendDataSource.OnAvailableValuesChanged"/>.
        /// </summary>
        /// <param name="sender">The sender source of the event.</param>
        /// <param name="args">Additional information about the event.</param>
        private void SourceOnAvailableValuesChanged(object sender, AvailableValuesChangedEventArgs args)
        {
            OnAvailableValuesChanged?.Invoke(sender, args);
        }

        /// <summary>
        /// Creates the trend data access object for a given connection.
        /// Sets up the recording DAO according the the users settings.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <returns>
        /// A task with the <see cref="ITrendDao" /> or null if it could not be created.
        /// </returns>
        private Task<ITrendDao> CreateTrendDaoForConnection(Communication.Connection.IBoilerConnection connection)
        {
            var settingsModel = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings;
            var maxTrendSizeMb = settingsModel.TrendSystemSettings.TrendCacheMaxSizeMb;

            // When the cache limit is reached, the callback reports the connection id to the auto
            // export manager.
            var trendSizeHandler = new TrendSizeLimitReachedCallbackWrapper(
                SimpleIoc.Default.GetInstance<IAutoTrendExportManager>(),
                connection.ConnectionInfo.ConnectionId
            );

            // A temporary, unshared, writable LiteDB database is used for each live connection's
            // recording.
            var connectionString = new LiteDbConnectionString {IsTemporary = true, IsReadOnly = false, IsShared = false};

            ITrendDao recordingDao = null;

            try
            {
                recordingDao = TrendDaoFactory.CreateForLiveData(connectionString, maxTrendSizeMb, trendSizeHandler);
            }
            catch (Exception e)
            {
                _Logger.Error("Failed to create recording database", e);

                if (recordingDao != null)
                {
                    recordingDao.Dispose();
                }

                return Task.FromResult<ITrendDao>(null);
            }
            
            return Task.FromResult(recordingDao);
        }

        /// <summary>
        /// Creates a new data service. This method is called only once per trend system creation.
        /// </summary>
        private ITrendDataLoaderService CreateNewTrendDataService(ITrendDataSource primaryDataSource)
        {
            TimeStampRange initialTimeRange;

            switch (primaryDataSource.DataSourceInfo.SourceType)
            {
                case global::Common.DataSourceType.ConnectedBoiler:

                    // Live views start at the default visible range, ending now on the local
                    // clock.
                    var date = DateTime.Now;
                    
                    initialTimeRange = new TimeStampRange(date.Subtract(ITrendModel.DEFAULT_VISIBLE_RANGE_LIVE),
                        DateTime.Now);

                    break;

                case global::Common.DataSourceType.Imported:

                    // Imported views start with the full recorded range.
                    initialTimeRange = new TimeStampRange(primaryDataSource.AvailableDataRange.Start,
                        primaryDataSource.AvailableDataRange.End);

                    break;

                default:
                    throw new NotSupportedException("DataService for this source type is not integrated yet.");
            }

            var range = initialTimeRange;

            // Makes sure the range is not too big for imported trend sources.
            // This may happen if a end-time was re-calculated that is above the actual data.
            if (primaryDataSource.DataSourceInfo.SourceType == global::Common.DataSourceType.Imported)
            {
                // An end past the available data is cut back to the last recorded value.
                if (range.EndMs > primaryDataSource.AvailableDataRange.EndMs)
                {
                    range.EndMs = primaryDataSource.AvailableDataRange.EndMs;
                }
            }
            
            List<ITrendDataSource> allDataSources;

            lock (_DataSourcesLock)
            {
                // The loader gets every known source of the same type as the primary source, not
                // only the primary itself.
                allDataSources =
                    _DataSources
                        .Values
                        .Where(x => x.DataSourceInfo.SourceType == primaryDataSource.DataSourceInfo.SourceType)
                        .ToList();
            }

            var dataService = new TrendDataLoaderService(primaryDataSource, allDataSources, range);

            // Only live views load continuously. Imported data does not change, so the loader
            // starts paused.
            if (primaryDataSource.DataSourceInfo.SourceType == global::Common.DataSourceType.ConnectedBoiler)
            {
                dataService.Resume();
            }
            else
            {
                dataService.Pause();
            }
            
            return dataService;
        }

        /// <summary>
        /// Initializes the result <see cref="TrendTabsConfigurationModel"/>.
        /// </summary>
        /// <param name="primaryDataSource">The primary data source to be configured in the trend system.</param>
        /// <param name="configIndex">The configuration index. This is only relevant for active trend configurations. Index specifies this instance from all instances with the same <paramref name="primaryDataSource"/>.</param>
        /// <param name="configurationModel">On success, the resulting configuration model.</param>
        /// <returns><c>true</c> if the configuration was successfully initialized.</returns>
        private bool InitializeTrendConfigurationModel(ITrendDataSource primaryDataSource, int configIndex,
            out TrendTabsConfigurationModel configurationModel)
        {
            if (primaryDataSource.DataSourceInfo.SourceType == global::Common.DataSourceType.ConnectedBoiler)
            {
                var connectionManager = SimpleIoc.Default.GetInstance<Communication.Manager.IBoilerConnectionsManager>();
                var connection = connectionManager.GetConnection(primaryDataSource.DataSourceInfo.SourceId);

                if (connection == null)
                {
                    _Logger.Error("Connection was null while trying to create trend configuration model.");

                    configurationModel = null;
                    return false;
                }

                /*
                 * Note:
                 * This works for live-data since we haven't yet created the trend database without
                 * configuring trend lines so there should be no data that we can use for the configuration.
                 */

                var connectionInfo = connection.ConnectionInfo;
                
                var cacheKey = connectionInfo.CacheKey;
                
                // Some controller types have clocks that differ from the PC. For them the range is
                // shifted by the measured difference, e.g. a difference of +2 min gives "now" 2
                // minutes later.
                var now = LiveTrendDataSource.DoesHandleTimeDifference(connectionInfo.ControllerType)
                    ? DateTime.Now.Add(connection.ConnectionInfo.TimeDifference)
                    : DateTime.Now;

                var defaultRange = new HorizontalRangeConfig(new TimeStampRange(
                        now.Subtract(ITrendModel.DEFAULT_VISIBLE_RANGE_LIVE),
                        now), false);
                
                // Continuous update keeps the live range moving with time.
                defaultRange.EnableContinuousUpdateMode(true);

                configurationModel = new TrendTabsConfigurationModel(
                    primaryDataSource.ConstantSourceId, cacheKey, configIndex, this,
                    defaultRange
                );
            }
            else
            {
                // Every non-controller source is cast to ImportedTrendDataSource. Any other type
                // throws an InvalidCastException.
                var importedDataSource = (ImportedTrendDataSource) primaryDataSource;

                var trendName = importedDataSource.DataSourceInfo.FileName;

                var embedded = importedDataSource.EmbeddedConfiguration;

                var defaultRange = new HorizontalRangeConfig(importedDataSource.AvailableDataRange, false);

                configurationModel = TrendTabsConfigurationModel.CreateConfigurationModelForImportedSource(
                    primaryDataSource.ConstantSourceId, trendName, embedded, this, defaultRange);
            }

            if (configurationModel == null)
            {
                _Logger.Error("Failed to initialize trend configuration model.");
                return false;
            }

            Dictionary<string, ITrendDataSource> dataSourcesCopy;

            lock (_DataSourcesLock)
            {
                // The copy lets the model be filled outside the lock, so a slow update does not
                // block source changes.
                dataSourcesCopy = _DataSources.ToDictionary(x => x.Key, x => x.Value);
            }

            foreach (var (key, value) in dataSourcesCopy)
            {
                configurationModel.UpdateConfigurationWithAvailableValues(key,
                    value.GetTrendLines(TrendLineFilter.None));
            }

            return true;
        }

        /// <summary>
        /// Updates all existing configuration models from the given data source.
        /// </summary>
        /// <param name="dataSource">The data source.</param>
        /// <param name="constantSourceId">The constant source identifier of the new source.</param>
        /// <returns>
        /// <c>true</c> if all sources could be updated successfully, <c>false</c> otherwise.
        /// </returns>
        private bool UpdateConfigurationModels(ITrendDataSource dataSource, string constantSourceId)
        {
            if (dataSource == null)
            {
                return false;
            }

            var availableTrendLines = dataSource.GetTrendLines(TrendLineFilter.None);

            List<string> matchingSources;

            lock (_DataSourcesLock)
            {
                // Handles are matched by their source id against source ids of the same type.
                // Imported sources register their own id as the key, so their handles match.
                matchingSources = _DataSources
                    .Values
                    .Where(x => x.DataSourceInfo.SourceType == dataSource.DataSourceInfo.SourceType)
                    .Select(x => x.DataSourceInfo.SourceId)
                    .ToList();
            }

            lock (_HandlesLock)
            {
                foreach (var handle in _Handles)
                {
                    if (matchingSources.Contains(handle.PrimarySourceId))
                    {
                        handle.ConfigurationModel.UpdateConfigurationWithAvailableValues(constantSourceId,
                            availableTrendLines);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Constructs and fetches all required trend data for a export.
        /// </summary>
        /// <param name="settings">The export settings.</param>
        /// <param name="configurationModel">The configuration model.</param>
        /// <param name="configuration">The trend configuration of the selected tab.</param>
        /// <returns>All data providers for the export.</returns>
        private IReadOnlyList<ITrendExportDataProvider> GetTrendExportData(ExportSettings settings,
            TrendTabsConfigurationModel configurationModel, 
            out TrendTabConfiguration configuration)
        {
            var sourceIds = settings.FilePaths.Select(x => x.Key).ToList();

            var dataSources = new Dictionary<string, ITrendDataSource>();

            lock (_DataSourcesLock)
            {
                foreach (var sourceId in sourceIds)
                {
                    // This does a linear search by key. Ids without a source are logged and
                    // skipped, and produce no provider.
                    var source = _DataSources.FirstOrDefault(x => x.Key.Equals(sourceId)).Value;

                    if (source == null)
                    {
                        _Logger.Error("Could not fetch trend data access object for export. ID=" + sourceId);
                        continue;
                    }

                    dataSources.Add(sourceId, source);
                }
            }

            var trendConfiguration = GetTrendExportConfiguration(settings, configurationModel);
            configuration = trendConfiguration;
            
            var dataProviders = sourceIds.Select(sourceId =>
                {
                    if (!dataSources.TryGetValue(sourceId, out var source))
                    {
                        _Logger.Error("[TrendModel.GetTrendExportData] Could not find trend DAO!");
                        return null;
                    }

                    // Only recorded trend lines are exported. In SelectedTrendLines mode they are
                    // further limited to the lines selected for this source in the chosen tab.
                    var availableTrendlines = GetTrendLines(sourceId, TrendLineFilter.Recording).ToList();

                    if (settings.Mode == ExportSettings.ExportMode.SelectedTrendLines)
                    {
                        var selectedValueIds = trendConfiguration.LineConfigurations.Where(x => x.IsSelected && x.SourceId == sourceId).Select(x => x.ValueId).ToHashSet();
                        availableTrendlines = availableTrendlines.Where(x => selectedValueIds.Contains(x.ValueId)).ToList();
                    }
                    
                    var dao = source.GetDataAccessObject();
                    return new TrendExportDataProvider(sourceId, dao, availableTrendlines);
                })
                .SkipNull()
                .ToList();

            return dataProviders;
        }

        private TrendTabConfiguration GetTrendExportConfiguration(ExportSettings settings, TrendTabsConfigurationModel configurationModel)
        {
            var selectedTabId = configurationModel.SelectedTabId;
            
            if (!selectedTabId.HasValue)
            {
                _Logger.Warn("[TrendCsvExporter.GetTrendExportConfiguration] No tab selected!");
                // With no tab selected, the first tab is used. This throws if the model has no
                // tabs.
                selectedTabId = configurationModel.GetTabInfos().First().TabId;
            }

            var tabInfo = configurationModel.GetTabInfo(selectedTabId.Value);

            var sourceIds = settings.FilePaths.Select(x => x.Key);

            var isSelectedTrendlinesMode = settings.Mode == ExportSettings.ExportMode.SelectedTrendLines;

            var lineConfigurations = configurationModel.GetLineConfigurations(selectedTabId.Value, sourceIds, isSelectedTrendlinesMode).ToList();

            return new TrendTabConfiguration(tabInfo)
            {
                LineConfigurations = lineConfigurations
            };
        }

        #endregion

        /// <summary>
        /// Cleans up all remaining resources held by the model,
        /// used to close all managed database connections (if any) and other system resources.
        /// </summary>
        public override void Dispose()
        {
            // The base is disposed first so no source additions or removals arrive while handles
            // and sources are torn down.
            base.Dispose();

            // _Handles is read without its lock. A handle's disposal calls back into
            // OnTrendSystemHandleDisposing, which removes it from the list.
            foreach (var handle in _Handles.ToList())
            {
                handle.Dispose();
            }

            _Handles.Clear();

            _Logger.Debug("Cleaning up trend sources");

            lock (_DataSourcesLock)
            {
                foreach (var source in _DataSources.Values)
                {
                    // The source is unsubscribed before disposal so events raised during disposal
                    // are not forwarded.
                    source.OnAvailableValuesChanged -= SourceOnAvailableValuesChanged;
                    source.Dispose();
                }

                _DataSources.Clear();
            }
        }

        /// <summary>
        /// Gets available trend data sources for the given type.
        /// </summary>
        /// <param name="forType">For type of source.</param>
        /// <returns>
        /// All source ids that are available for the requested type.
        /// </returns>
        public IReadOnlyList<string> GetAvailableSourceIds(global::Common.DataSourceType forType)
        {
            lock (_DataSourcesLock)
            {
                return _DataSources
                    .Where(x => x.Value.DataSourceInfo.SourceType == forType)
                    .Select(x => x.Key)
                    .ToList();
            }
        }

        #region Interface IGetAvailableValuesProxy

        IReadOnlyList<ITrendLine> IGetAvailableValuesProxy.GetTrendlinesForSource(string constantSourceId,
            TrendLineFilter mode)
        {
            return GetTrendLines(constantSourceId, mode);
        }

        #endregion

        public ITrendLine GetTrendline(string sourceId, string valueId)
        {
            if (string.IsNullOrEmpty(sourceId))
            {
                return null;
            }

            ITrendDataSource source;

            lock (_DataSourcesLock)
            {
                if (!_DataSources.TryGetValue(sourceId, out source))
                {
                    return null;
                }
            }

            // sanity-check is inside the trend data source.
            return source.GetTrendline(valueId);
        }
    }
}
