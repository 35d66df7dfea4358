/*
 * Collects the values that every live controller source can provide and serves them as one
 * dictionary keyed by connection and value id. Adding a live source loads its schema, stores it
 * and its connection cache key under the source id, hooks its change event and marks the combined
 * list dirty; removing a source undoes each step. Any change, whether from a source, a settings
 * change, an add or a remove, only sets the dirty flag and raises OnOverallAvailableValuesChanged.
 * The next GetAvailableValuesForAllSourcesAsync call then rebuilds the list. The two maps and the
 * cache each have their own lock, and no two are held at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Communication.Common;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using Logging;
using log4net;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.SystemSchema.Source;
// ReSharper disable ArrangeObjectCreationWhenTypeEvident

namespace Visualization.App.Model.SystemSchema
{
    /// <summary>
    /// Represents a key for <see cref="ConnectionAndValueKey"/>
    /// </summary>
    internal readonly partial struct ConnectionAndValueKey : IComparable<ConnectionAndValueKey>, IEquatable<ConnectionAndValueKey>
    {
        private readonly ConnectionCacheKey _CacheKey;

        /// <summary>
        /// Gets the associated <see cref="ConnectionCacheKey"/> of this instance.
        /// </summary>
        public ConnectionCacheKey CacheKey => _CacheKey;

        /// <summary>
        /// Gets the value id of this instance.
        /// </summary>
        public string ValueId { get; }

        /// <summary>
        /// Creates a new instance of the <see cref="ConnectionAndValueKey"/> struct.
        /// </summary>
        /// <param name="cacheKey">The <see cref="ConnectionCacheKey"/> instance.</param>
        /// <param name="valueId">The value ID</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="valueId"/> is null.</exception>
        public ConnectionAndValueKey(ConnectionCacheKey cacheKey, string valueId)
        {
            // The key is stored as given unless its version is null; the replacement below keeps
            // the argument's boiler number, so boiler number 2 with a null version becomes boiler
            // number 2 with ZeroVersion, and CacheKey never exposes a null version.
            _CacheKey = cacheKey;

            // If the version is null, set it to zero
            if (_CacheKey.BoilerSoftwareVersion == null)
            {
                _CacheKey = new ConnectionCacheKey(Communication.Common.Data.Version.ZeroVersion, cacheKey.BoilerNumber);
            }

            // The value id is checked after the cache key is set; a null id throws, while an empty
            // string is accepted.
            ValueId = valueId ?? throw new ArgumentNullException(nameof(valueId));
        }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            // Boxed keys of this type go to the typed Equals; null or any other type gives false,
            // so a mixed-type comparison never throws.
            if (obj is ConnectionAndValueKey key)
            {
                return Equals(key);
            }

            return false;
        }

        /// <summary>
        /// Overrides the == operator
        /// </summary>
        public static bool operator ==(ConnectionAndValueKey left, ConnectionAndValueKey right)
        {
            // Both operators delegate to the typed Equals, so == and != always agree with Equals.
            return left.Equals(right);
        }

        /// <summary>
        /// Overrides the != operator
        /// </summary>
        public static bool operator !=(ConnectionAndValueKey left, ConnectionAndValueKey right)
        {
            return !left.Equals(right);
        }
    }

    /// <summary>
    /// Represents a model of a dashboard.
    /// </summary>
    public class Dashboard
    {
        /// <summary>
        /// Gets the associated <see cref="ConnectionCacheKey"/> of this instance.
        /// </summary>
        public ConnectionCacheKey CacheKey { get; }

        /// <summary>
        /// Creates a new instance of the <see cref="Dashboard"/> class.
        /// </summary>
        /// <param name="cacheKey">The inner <see cref="ConnectionCacheKey"/>.</param>
        public Dashboard(ConnectionCacheKey cacheKey)
        {
            CacheKey = cacheKey;
        }
    }

    /// <summary>
    /// Fills the per-source maps through the add and remove overrides below and builds the combined
    /// value list on demand from the stored schema sources.
    /// </summary>
    internal class SystemSchemaModel : AbstractMultiSourceModel, ISystemSchemaModel
    {
        /// <summary>
        /// Maps a source id to the cache key of its controller connection; an entry is written only
        /// after that source's schema has loaded.
        /// </summary>
        private readonly Dictionary<string, ConnectionCacheKey> _CacheKeysMap;
        /// <summary>
        /// Maps a source id to its loaded schema source; the rebuild copies these values under the
        /// lock before awaiting any of them.
        /// </summary>
        private readonly Dictionary<string, ISystemSchemaSource> _SourcesMap;
        /// <summary>
        /// The last combined value list; it is replaced as a whole and never changed in place, so a
        /// dictionary already handed out stays unchanged.
        /// </summary>
        private IReadOnlyDictionary<ConnectionAndValueKey, AvailableValueInfo> _AvailableValuesCache;

        private readonly object _CacheKeysMapLock = new object();
        private readonly object _SourcesMapLock = new object();
        /// <summary>
        /// Starts true, so the first call to GetAvailableValuesForAllSourcesAsync builds the list
        /// instead of returning the empty placeholder.
        /// </summary>
        private bool _IsAvailableValuesDirty = true;
        private int _AvailableValuesChangeCount;
        private readonly object _AvailableValuesCacheLock = new object();

        private readonly ILog _Logger = Logger.Default();

        /// <inheritdoc/>
        public SystemSchemaModel()
        {
            _CacheKeysMap = new Dictionary<string, ConnectionCacheKey>();
            _SourcesMap = new Dictionary<string, ISystemSchemaSource>();
            // Capacity zero: this placeholder is never returned, because the dirty flag stays true
            // until a rebuild replaces it.
            _AvailableValuesCache = new Dictionary<ConnectionAndValueKey, AvailableValueInfo>(0);
        }

        protected override async Task<bool> OnSourceAddedInternalAsync(AbstractDataSourceInfo sourceInfo)
        {
            // Only live sources have a schema; any other source type returns true without being
            // tracked here.
            if (!(sourceInfo is LiveDataSourceInfo liveSourceInfo))
            {
                return true;
            }

            var schemaSource = new SystemSchemaSource(liveSourceInfo);

            try
            {
                // The schema is loaded before anything is stored, so a source whose schema fails
                // to load never enters the maps.
                await schemaSource.LoadSchemaAsync().ConfigureAwait(false);

                // This throws ArgumentException when the connection manager has no connection for
                // this source id, and the catch below turns that into a logged false result.
                var cacheKey = GetCacheKeyFromDataSource(liveSourceInfo);

                lock (_SourcesMapLock)
                {
                    _SourcesMap[liveSourceInfo.SourceId] = schemaSource;
                }

                lock (_CacheKeysMapLock)
                {
                    _CacheKeysMap[liveSourceInfo.SourceId] = cacheKey;
                }

                // The handler is attached only after both maps are filled, so the source is
                // already in the maps when a change it reports triggers a rebuild.
                schemaSource.OnAvailableValuesChanged += OnSchemaSourceAvailableValuesChanged;

                lock (_AvailableValuesCacheLock)
                {
                    _IsAvailableValuesDirty = true;
                    _AvailableValuesChangeCount++;
                }

                // Raised outside every lock, so handlers can call back into this model while no
                // lock is held.
                OnOverallAvailableValuesChanged?.Invoke();

                return true;
            }
            catch (Exception ex)
            {
                // A failure in loading, storing or resolving the key ends here, and the method
                // returns false.
                _Logger.Fatal("Failed to load schema source.", ex);
                return false;
            }
        }

       
        protected override Task<bool> OnSourceRemoveInternalAsync(AbstractDataSourceInfo sourceInfo)
        {
            // Without a source id there is nothing to look up, so the method returns true without
            // changing any state or raising the event.
            if (string.IsNullOrWhiteSpace(sourceInfo.SourceId))
            {
                return Task.FromResult(true);
            }

            ISystemSchemaSource removedSource;

            lock (_SourcesMapLock)
            {
                // Dictionary.Remove with an out value sets removedSource to null when the id is
                // unknown, which skips the detach step below.
                _SourcesMap.Remove(sourceInfo.SourceId, out removedSource);
            }

            lock (_CacheKeysMapLock)
            {
                _CacheKeysMap.Remove(sourceInfo.SourceId);
            }

            if (removedSource != null)
            {
                // Detached before disposal, so the removed source can no longer mark the list
                // dirty or raise the overall event.
                removedSource.OnAvailableValuesChanged -= OnSchemaSourceAvailableValuesChanged;

                (removedSource as IDisposable)?.Dispose();
            }

            // The list is marked dirty even when the id was unknown, so the next read rebuilds it.
            lock (_AvailableValuesCacheLock)
            {
                _IsAvailableValuesDirty = true;
                _AvailableValuesChangeCount++;
            }

            OnOverallAvailableValuesChanged?.Invoke();

            return Task.FromResult(true);

        }

        /// <summary>
        /// Removal requests are always approved; the actual cleanup runs in
        /// OnSourceRemoveInternalAsync.
        /// </summary>
        protected override Task<bool> OnSourceRemoveRequestedAsync(AbstractDataSourceInfo sourceInfo)
        {
           return Task.FromResult(true);
        }

        public event Action OnOverallAvailableValuesChanged;

        public bool TryGetCacheKeyForConnectionId(string connectionId, out ConnectionCacheKey key)
        {
            // Null, empty or whitespace ids are logged as errors and give false with a default
            // key.
            if (string.IsNullOrWhiteSpace(connectionId))
            {
                _Logger.Error("[SystemSchemaModel.TryGetCacheKeyForConnectionId] Empty or null source ID.");
                key = default;
                return false;
            }

            lock (_CacheKeysMapLock)
            {
                // On a miss, TryGetValue leaves key at its default, and the code below sets it
                // again before returning false.
                if (_CacheKeysMap.TryGetValue(connectionId, out key))
                {
                    return true;
                }
            }

            key = default;
            return false;
        }

        public ISystemSchemaSource GetSchemaSource(string sourceId)
        {
            if (string.IsNullOrWhiteSpace(sourceId))
            {
                _Logger.Error("[SystemSchemaModel.GetSchemaSource] Empty or null source ID.");
                return null;
            }

            ISystemSchemaSource source;

            lock (_SourcesMapLock)
            {
                // A miss leaves source null, which is logged as a warning and then returned to the
                // caller.
                _SourcesMap.TryGetValue(sourceId, out source);
            }

            if (source == null)
            {
                _Logger.Warn($"[SystemSchemaModel.GetSchemaSource] Source not found for ID {sourceId}");
            }

            return source;

        }

        public async Task<IReadOnlyDictionary<ConnectionAndValueKey, AvailableValueInfo>> GetAvailableValuesForAllSourcesAsync()
        {

            lock (_AvailableValuesCacheLock)
            {
                // A clean cache is returned as is, without a copy, so all callers share the same
                // read-only dictionary until the next rebuild replaces it.
                if (!_IsAvailableValuesDirty)
                {
                    return _AvailableValuesCache;
                }
            }

            // C# cannot await inside a lock, so the rebuild runs after this lock is released and
            // takes the locks it needs itself.
            return await RefreshAvailableValuesCacheAsync().ConfigureAwait(false);
        }

        public void OnControllerConfigurationChanged(ConfigurationChangedEventArgs e)
        {
            // The handled-by marker on the event args makes repeat deliveries of the same args a
            // no-op here, so the list is marked dirty and the event raised at most once per args
            // object.
            if (e.IsHandledBy(nameof(SystemSchemaModel)))
            {
                return;
            }

            // A settings change is treated like a change reported by a source: the list is marked
            // dirty and the event is raised.
            OnSchemaSourceAvailableValuesChanged();

            e.SetHandledBy(nameof(SystemSchemaModel));
        }

        // Static helper

        private static ConnectionCacheKey GetCacheKeyFromDataSource(LiveDataSourceInfo dataSourceInfo)
        {
            // The manager is resolved from the global SimpleIoc container on each call rather than
            // held in a field.
            IBoilerConnectionsManager connManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            IBoilerConnection conn = connManager.GetConnection(dataSourceInfo.SourceId);

            if (conn == null)
            {
                throw new ArgumentException("DataSourceInfo is not reference to a valid connection", nameof(dataSourceInfo));
            }

            return conn.ConnectionInfo.CacheKey;
        }

        /// <summary>
        /// This handler is shared by all schema sources and by controller settings changes; it only
        /// sets the dirty flag and notifies, leaving the rebuild to the next read.
        /// </summary>
        private void OnSchemaSourceAvailableValuesChanged()
        {
            lock (_AvailableValuesCacheLock)
            {
                _IsAvailableValuesDirty = true;
                _AvailableValuesChangeCount++;
            }

            OnOverallAvailableValuesChanged?.Invoke();
        }

        private async Task<IReadOnlyDictionary<ConnectionAndValueKey, AvailableValueInfo>> RefreshAvailableValuesCacheAsync()
        {
            // Attention: Conccurency Issues - make a copy of the collection!
            IReadOnlyList<ISystemSchemaSource> sources;

            int changeCount;

            lock (_AvailableValuesCacheLock)
            {
                changeCount = _AvailableValuesChangeCount;
            }

            // The sources are copied to a list under the lock because GetAvailableValuesAsync is
            // awaited, and sources added or removed meanwhile must not disturb the loop.
            lock (_SourcesMapLock)
            {
                // ReSharper disable once SimplifyLinqExpression
                sources = _SourcesMap.Values.ToList();
            }

            var result = new Dictionary<ConnectionAndValueKey, AvailableValueInfo>();

            foreach (var source in sources)
            {
                var valuesFromSource = await source.GetAvailableValuesAsync().ConfigureAwait(false);

                foreach (var (key, value) in valuesFromSource)
                {
                    // The indexer overwrites duplicates, so when two sources report the same
                    // connection and value key, the source enumerated later wins; for example, key
                    // (K, x) reported by A and then by B keeps B's info.
                    result[key] = value;
                }
            }

            // The finished dictionary is trimmed because it is kept as the cache until the next
            // change.
            result.TrimExcess();

            lock (_AvailableValuesCacheLock)
            {
                // The cache and the flag are set together under one lock, so a reader never sees a
                // clean flag paired with the old list.
                _AvailableValuesCache = result;
                _IsAvailableValuesDirty = changeCount != _AvailableValuesChangeCount;
            }

            return result;
        }
    }
}
