/*
 * Serves the available live values and the system schema for one controller connection. The
 * constructor resolves the connection from the data source ID and subscribes to user and
 * configuration changes. Those events mark the available-values cache dirty and bump a version
 * counter, and GetAvailableValuesAsync rebuilds the cache from the controller's component tree
 * only while it is dirty. LoadSchemaAsync reads the schema from a file in the connection's cache
 * directory, or creates it there, and SaveSchemaToFileAsync writes it back. GetSchema returns null
 * until a load has run. Unsaved page edits are kept separately in a per-page map of owner ID and
 * working copy, and Dispose removes the two event subscriptions.
 */
using Communication.Common;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Common.Values;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.SystemSchema.IO;
using Visualization.App.Model.SystemSchema.PageData;

namespace Visualization.App.Model.SystemSchema.Source
{
    class SystemSchemaSource : ISystemSchemaSource
    {
        /// <summary>
        /// The schema's file name inside the connection's cache directory, shared by load and save.
        /// </summary>
        private const string SCHEMA_FILE_NAME = "Schema.csch";


        #region --- Attributes ---

        /// <summary>
        /// Starts empty and is replaced by a new map on each successful refresh rather than changed
        /// in place.
        /// </summary>
        private IReadOnlyDictionary<ConnectionAndValueKey, AvailableValueInfo> _AvailableValuesCache;
        /// <summary>
        /// Pages that are being worked on and are not saved yet. Map from ID to (owner-ID, page) tuple.
        /// </summary>
        private readonly Dictionary<string, (Guid OwnerId, ISchemaPage WorkingCopy)> _WorkingCopies;
        /// <summary>
        /// Resolved once in the constructor, which throws if no connection is found, so it is
        /// non-null afterwards.
        /// </summary>
        private readonly IBoilerConnection _Connection;

        /// <summary>
        /// Null until LoadSchemaAsync runs; each exit path of that method assigns it.
        /// </summary>
        private ISystemSchema _LoadedSchema;

        /// <summary>
        /// Starts true so the first GetAvailableValuesAsync call builds the cache.
        /// </summary>
        private bool _IsAvailableValuesDirty = true;
        private readonly object _AvailableValuesCacheLock = new object();
        /// <summary>
        /// Incremented on each invalidation. A refresh captures it before fetching and compares it
        /// afterwards to detect a change that happened in the meantime.
        /// </summary>
        private int _AvailableValuesVersion;
        private readonly object _WorkingCopiesLock = new object();


        #region --- Logging ---

        private readonly log4net.ILog _Logger = Logger.Default();

        #endregion


        #endregion --- Attributes ---


        #region --- Construction and Destruction ---

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="dataSourceInfo">The data source info for the live connection source.</param>
        /// <exception cref="ArgumentException">Thrown when the ID of the given
        /// <see cref="LiveDataSourceInfo"/> could not be resolved to an existing connection.</exception>
        /// <exception cref="ArgumentNullException">Thrown when the passed <paramref name="dataSourceInfo"/> was null.</exception>
        public SystemSchemaSource(LiveDataSourceInfo dataSourceInfo)
        {
            DataSourceInfo = dataSourceInfo ?? throw new ArgumentNullException(nameof(dataSourceInfo));

            string connId = dataSourceInfo.SourceId;

            // The manager comes from the global IoC container, so it must be registered before any
            // source is constructed.
            _Connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(connId);

            if (_Connection == null)
                throw new ArgumentException("Could not resolve connection for the given ID!");

            // Controller type and cache key are copied once here; later changes to the connection
            // info are not reflected.
            ControllerType = _Connection.ConnectionInfo.ControllerType;

            //Data source initialization
            CacheKey = _Connection.ConnectionInfo.CacheKey;
            // Capacity 0: an empty placeholder until the first refresh.
            _AvailableValuesCache = new Dictionary<ConnectionAndValueKey, AvailableValueInfo>(0);
            _WorkingCopies        = new Dictionary<string, (Guid OwnerId, ISchemaPage WorkingCopy)>();

            //Event subscriptions for live values and configuration
            _Connection.OnUserChanged          += OnUserOrComponentVisibilitiesChanged;
            // These subscriptions keep this object reachable from the connection until Dispose
            // removes them.
            _Connection.OnConfigurationChanged += OnComponentsConfigurationChanged;
        }

        #endregion --- Construction and Destruction ---


        #region --- Implementation of ILiveDataSource and IDataSource ---

        /// <summary>
        /// The explicit implementation lets the base interface's property return the more specific
        /// LiveDataSourceInfo instance.
        /// </summary>
        AbstractDataSourceInfo IDataSource.DataSourceInfo => DataSourceInfo;

        /// <inheritdoc />
        public LiveDataSourceInfo DataSourceInfo { get; }

        /// <inheritdoc />
        public event Action OnAvailableValuesChanged;

        /// <inheritdoc />
        public ConnectionCacheKey CacheKey { get; }

        /// <inheritdoc />
        public global::Common.BoilerControllerType ControllerType { get; }

        #endregion ---------------------------------------------------


        #region --- Visibility Changes ---

        /// <summary>
        /// Invalidates the cached values and notifies the observer.
        /// </summary>
        /// <param name="connectionId">The ID of the connection whose user/component visibility changed.</param>
        private void OnUserOrComponentVisibilitiesChanged(string connectionId)
        {
            // Set under the cache lock with a version bump, so a refresh already running does not
            // clear the flag with data gathered before this change.
            lock (_AvailableValuesCacheLock)
            {
                _IsAvailableValuesDirty = true;
                _AvailableValuesVersion++;
            }

            // Raised after the lock is released, so handler code never runs while holding the
            // cache lock.
            OnAvailableValuesChanged?.Invoke();
        }

        #endregion ---------------------------------------------------


        /// <summary>
        /// Returns the infos for the available live values. The values
        /// are cached to avoid making expensive lookups.
        /// </summary>
        /// <returns>Task resulting in a read-only map from connection and value keys to available value infos.</returns>
        public async Task<IReadOnlyDictionary<ConnectionAndValueKey, AvailableValueInfo>> GetAvailableValuesAsync()
        {
            // Only the flag check is locked. The refresh runs unlocked, so concurrent callers that
            // all see a dirty cache each fetch components, and the last one to finish publishes
            // its map.
            lock (_AvailableValuesCacheLock)
            {
                if (!_IsAvailableValuesDirty) return _AvailableValuesCache;
            }

            return await RefreshAvailableValuesCacheAsync()
                .ConfigureAwait(false);
        }

        /// <inheritdoc />
        public void SaveWorkingCopy(string pageId, Guid ownerId, ISchemaPage workingCopy)
        {
            // Invalid input is logged and ignored rather than thrown.
            if (string.IsNullOrWhiteSpace(pageId))
            {
                _Logger.Error("[SaveWorkingCopy] pageId was null.");
                return;
            }
            if (workingCopy == null)
            {
                _Logger.Error("[SaveWorkingCopy] Working copy was null.");
                return;
            }

            // The indexer overwrites any existing working copy for the same page, including its
            // owner ID.
            lock (_WorkingCopiesLock) _WorkingCopies[pageId] = (ownerId, workingCopy);
        }

        /// <inheritdoc />
        public bool TryGetWorkingCopy(string pageId, out Guid ownerId, out ISchemaPage workingCopy)
        {
            if (string.IsNullOrWhiteSpace(pageId))
            {
                _Logger.Error($"[TryGetWorkingCopy] {nameof(pageId)} was null.");

                // Out parameters must be set on every path; default for a Guid is Guid.Empty.
                ownerId      = default;
                workingCopy  = null;
                return false;
            }

            // The lock covers only the lookup; the not-found assignments below run after it is
            // released.
            lock (_WorkingCopiesLock)
                if (_WorkingCopies.TryGetValue(pageId, out var tuple))
                {
                    ownerId     = tuple.OwnerId;
                    workingCopy = tuple.WorkingCopy;
                    return true;
                }

            ownerId     = default;
            workingCopy = null;
            return false;
        }

        /// <inheritdoc />
        public void DiscardWorkingCopy(string pageId)
        {
            if (string.IsNullOrWhiteSpace(pageId))
            {
                _Logger.Error("[DiscardWorkingCopy] pageId was null or empty.");
                return;
            }

            // Removing an ID that has no working copy does nothing.
            lock (_WorkingCopiesLock) _WorkingCopies.Remove(pageId);
        }

        /// <summary>
        /// Loads (or creates) the system schema.
        /// </summary>
        public async Task LoadSchemaAsync()
        {
            // Creates the cache directory first, so the path built next points into an existing
            // folder.
            CacheDirectoryUtil.EnsureCacheDirectory(CacheKey);

            string schemaFilePath = Path.Combine(CacheDirectoryUtil.GetCacheDirectory(CacheKey), SCHEMA_FILE_NAME);

            bool shouldSaveSchema = false;
            try
            {
                // A missing file is not treated as an error: an empty schema is created and
                // flagged for saving, so the file exists on the next load.
                if (!File.Exists(schemaFilePath))
                {
                    _Logger.Debug($"Schema file not found. Creating new empty schema.");
                    _LoadedSchema    = new PageData.SystemSchema();
                    shouldSaveSchema = true;
                }
                else
                {
                    var deserializer = new SystemSchemaXmlDeserializer();
                    // The deserializer is asked to create a backup on exception and to save a
                    // migrated file itself; the result says whether it succeeded.
                    var (importResult, deserializedSchema) = await deserializer.DeserializeSchemaAsync(schemaFilePath, 
                                     doCreateBackupOnException: true, doSaveMigratedFile: true)
                                    .ConfigureAwait(false);

                    if (!importResult.WasSuccessful)
                    {
                        _Logger.Error($"Could not load schema. Providing empty schema.");
                        _LoadedSchema = new PageData.SystemSchema();
                        // Returns without saving, so the file on disk is left untouched and the
                        // empty schema exists only in memory.
                        return;
                    }

                    _LoadedSchema = deserializedSchema;
                }
            }
            catch (Exception ex)
            {
                _Logger.Fatal($"[{nameof(LoadSchemaAsync)}] Failed to load schema.", ex);
                // Same empty-schema fallback for exceptions from the existence check or
                // deserialization; nothing is saved.
                _LoadedSchema = new PageData.SystemSchema(); //Provide empty schema on fatal error
                return;
            }

            // Only a newly created schema gets here. A save failure is logged, not rethrown, so
            // loading still succeeds with the in-memory schema.
            if (shouldSaveSchema)
                try
                {
                    await SaveSchemaToFileAsync()
                        .ConfigureAwait(false);
                }
                catch (Exception ex) 
                {
                    _Logger.Error($"Created/migrated schema file could not be saved.", ex);
                }
        }

        /// <summary>
        /// Returns the system schema loaded/created for this controller.
        /// </summary>
        /// <returns>The loaded system schema (or new empty one).</returns>
        public ISystemSchema GetSchema()
        {
            return _LoadedSchema;
        }

        /// <summary>
        /// Saves the internal system schema to its default file on disk.
        /// </summary>
        public async Task SaveSchemaToFileAsync()
        {
            // Read into a local once, so the null check and the page list use the same instance.
            ISystemSchema schema = _LoadedSchema;
            if (schema == null)
            {
                _Logger.Error($"[{nameof(SaveSchemaToFileAsync)}] Schema was null");
                return;
            }

            CacheDirectoryUtil.EnsureCacheDirectory(CacheKey);

            var filePath = Path.Combine(CacheDirectoryUtil.GetCacheDirectory(CacheKey), SCHEMA_FILE_NAME);

            var xmlWriter = new SystemSchemaXmlSerializer();

            // Pages are copied into a list before the asynchronous serialization starts.
            var pages = schema.GetPages().ToList();

            var exportResult = await xmlWriter.SerializeSchemaPagesAsync(pages, filePath)
                .ConfigureAwait(false);

            // A failed export without an exception is only logged. One with an exception is logged
            // and then thrown to the caller.
            if (!exportResult.WasSuccessful)
            {
                if (exportResult.Exception == null)
                    _Logger.Error($"Failed to save schema. Result code: {exportResult.ResultCode}");
                else
                {
                    _Logger.Error($"Failed to save schema. Result code: {exportResult.ResultCode}", exportResult.Exception);
                    throw exportResult.Exception;
                }
            }
        }

        #region --- Component Updates ---

        private void OnComponentsConfigurationChanged(object sender, ConfigurationChangedEventArgs e)
        {
            var reason = e.Reason;
            switch (reason)
            {
                //If components were added or removed, we must update the cache
                case EventReason.ComponentsChanged:
                // Both reasons go through the same invalidation as a user change: the cache is
                // marked dirty and observers are notified.
                case EventReason.VisibilityChanged:
                    OnUserOrComponentVisibilitiesChanged(e.ConnectionId);
                    return;

                //If a component type was added or value class was added, we don't care
                case EventReason.ComponentsChanging:
                case EventReason.ComponentsChangingAborted:
                    return;

                // Any other reason is logged as fatal and throws from inside the event handler, so
                // the exception reaches the code that raised the configuration event.
                default:
                    Logger.Default().Fatal($"[{nameof(SystemSchemaSource)}.{nameof(OnComponentsConfigurationChanged)}]" +
                                  $" Config change type '{reason}' not implemented!");

                    throw new NotSupportedException($"Config change type '{reason}' not implemented!");
            }
        }

        #endregion ---------------------------------------



        #region --- Helpers ---

        private async Task<IReadOnlyDictionary<ConnectionAndValueKey, AvailableValueInfo>> RefreshAvailableValuesCacheAsync()
        {
            int version;
            // The version is captured before the slow component fetch, so changes made during the
            // fetch can be detected afterwards.
            lock (_AvailableValuesCacheLock) version = _AvailableValuesVersion;
            var getComponentsResponse = await _Connection
                .GetComponentsAsync(new GetComponentsRequest())
                .ConfigureAwait(false);
            if (!getComponentsResponse.WasSuccessful)
            {
                _Logger.Fatal($"[{nameof(RefreshAvailableValuesCacheAsync)}] Failed to load components for schema.");
                // On failure the previous cache is returned and the dirty flag stays set, so the
                // next call tries again.
                lock (_AvailableValuesCacheLock) return _AvailableValuesCache;
            }

            var availableValuesMap = new Dictionary<ConnectionAndValueKey, AvailableValueInfo>();

            //Status values are sent in a special list
            var plantStatusValue = _Connection.StatusInfo.BoilerPlantStatusValue;
            // Status values from StatusInfo are added first. TryAdd keeps the first entry for a
            // key, so a component value with the same ID does not replace them.
            if (plantStatusValue != null)
            {
                var connectionAndValueKey = new ConnectionAndValueKey(CacheKey, plantStatusValue.Id);
                availableValuesMap.TryAdd(connectionAndValueKey, new AvailableValueInfo(plantStatusValue));
            }

            var boilerStatusValue = _Connection.StatusInfo.BoilerStatusValue;
            if (boilerStatusValue != null)
            {
                var connectionAndValueKey = new ConnectionAndValueKey(CacheKey, boilerStatusValue.Id);
                availableValuesMap.TryAdd(connectionAndValueKey, new AvailableValueInfo(boilerStatusValue));
            }

            foreach (var component in getComponentsResponse.Components)
                GetAvailableValuesForComponent(_Connection, component, availableValuesMap);

            // Drops unused capacity, since this map is kept as the cache.
            availableValuesMap.TrimExcess();

            lock (_AvailableValuesCacheLock)
            {
                _AvailableValuesCache = availableValuesMap;
                // Example: version 4 is captured, and a change during the fetch bumps it to 5. The
                // flag stays true, so the next call refreshes again, while this call still returns
                // the map it built.
                _IsAvailableValuesDirty = version != _AvailableValuesVersion;
            }

            return availableValuesMap;
        }

        private void GetAvailableValuesForComponent(IBoilerConnection connection, Component component,
            Dictionary<ConnectionAndValueKey, AvailableValueInfo> map)
        {
            // When the component itself is not visible, none of its values, including its status,
            // are added.
            if (!connection.IsValueVisible(component))
                return;

            //Status values are included in the base component instead of the value list
            if (component.Status != null)
            {
                var connectionAndValueKey = new ConnectionAndValueKey(CacheKey, component.Status.Id);
                map.TryAdd(connectionAndValueKey, new AvailableValueInfo(component.Status));
            }

            //Only add actual numerical values as sources
            component.Values.Traverse((descriptorNode, _) =>
            {
                var currentDescriptor = descriptorNode.Value;

                // States and grouping entries are skipped as sources, but returning true still
                // lets traversal reach their children.
                var isValidCategory = currentDescriptor.ValueCategory != ValueCategory.State
                                      && currentDescriptor.ValueCategory != ValueCategory.GroupingEntry;
                if (!isValidCategory) return true;
                // Invisible values are left out and return false, unlike state and grouping
                // entries, which return true.
                if (!connection.IsValueVisible(currentDescriptor)) return false;

                var connectionAndValueKey = new ConnectionAndValueKey(CacheKey, currentDescriptor.Id);
                // If the same ID appears in several components, the first one seen is kept.
                map.TryAdd(connectionAndValueKey, new AvailableValueInfo(currentDescriptor));

                return true;
            });
        }

        #endregion -----------------------------------------------


        #region --- Dispose pattern ---

        /// <summary>
        /// Disposes this live data source.
        /// </summary>
        public void Dispose()
        {
            if (_Connection != null)
            {
                //Subscriptions
                _Connection.OnUserChanged -= OnUserOrComponentVisibilitiesChanged;
                // After unsubscribing, connection changes no longer invalidate the cache; no other
                // resources are released here.
                _Connection.OnConfigurationChanged -= OnComponentsConfigurationChanged;
            }
        }

        #endregion ---------------------------
    }
}
