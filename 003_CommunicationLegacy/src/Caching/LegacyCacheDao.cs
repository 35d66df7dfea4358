/*
 * Stores per-connection legacy protocol data (menu, parameter, current-value, string-parameter,
 * info-text and unit-text lists, components and a value-descriptor tree) through a
 * CommunicationCacheManager created from the software version, boiler id and language, while error
 * log entries stay in an in-memory list. The constructor validates its inputs, builds the manager
 * and then deletes every file in the cache directory whose name is not one of the current
 * versioned cache names, so later reads never meet an older format. Each cache has Has, TrySet and
 * TryGet methods that run under that cache's own lock. DeleteCaches removes all persisted caches,
 * and Dispose releases the manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Caching;
using Communication.Common.Data;
using Communication.Common.Data.Collections;
using Communication.Common.Values;
using Communication.Legacy.ProtocolImpl;
using Version = Communication.Common.Data.Version;

namespace Communication.Legacy.Caching
{
    /// <summary>
    /// Serializable pair of a value descriptor and a menu entry, used as the node value of the tree
    /// stored by TrySetValueDescriptors; as a Tuple it is immutable and compares equal by both
    /// items.
    /// </summary>
    [Serializable]
    internal class ValueDescriptorLegacyWrapper : Tuple<IValueDescriptor, MenuListEntryReply>
    {
        /// <summary>
        /// The meta info of a value described by a <see cref="IValueDescriptor"/>
        /// </summary>
        public IValueDescriptor ValueDescriptor
        {
            get { return Item1; }
        }

        /// <summary>
        /// An instance of a <see cref="MenuListEntryReply"/> necessary to support legacy functionality
        /// </summary>
        public MenuListEntryReply MenuEntry
        {
            get { return Item2; }
        }

        public ValueDescriptorLegacyWrapper(IValueDescriptor descriptor, MenuListEntryReply menuEntry) : base(descriptor, menuEntry)
        {
        }
    }

    internal class LegacyCacheDao : IDisposable
    {
        /// <summary>
        /// Each cache name below is a prefix plus one of these version strings, so raising a
        /// version changes the file name. Example: changing this to "5" turns mnue_v4 into mnue_v5,
        /// after which mnue_v4.cache no longer matches the whitelist in CleanupIncompatibleCaches
        /// and is deleted on the next construction.
        /// </summary>
        private const string CACHE_VERSION_MENU_ENTRIES = "4";

        private const string CACHE_VERSION_PARAMETER_ENTRIES = "4";

        private const string CACHE_VERSION_CURRENT_VALUE_ENTRIES = "3";

        private const string CACHE_VERSION_STRING_PARAMETER_TEXTS = "3";

        private const string CACHE_VERSION_INFO_TEXTS = "2";

        private const string CACHE_VERSION_UNIT_TEXTS = "2";

        /// <summary>
        /// Shared by the value-descriptor and component cache names, so a single change invalidates
        /// both together; DeleteValueDescriptorCaches likewise removes the two as a pair.
        /// </summary>
        private const string CACHE_VERSION_COMPONENTS_AND_VALUE_DESCRIPTORS = "37";

        /// <summary>
        /// Created once per instance; every persisted cache goes through it, and only the log
        /// entries bypass it.
        /// </summary>
        private readonly CommunicationCacheManager _CacheManager;
        private readonly log4net.ILog _Logger;

        private const string CACHE_NAME_MENU_ENTRIES = "mnue_v" + CACHE_VERSION_MENU_ENTRIES;
        private const string CACHE_NAME_PARAMETER_ENTRIES = "prm_v" + CACHE_VERSION_PARAMETER_ENTRIES;
        private const string CACHE_NAME_CURRENT_VALUE_ENTRIES = "cvs_v" + CACHE_VERSION_CURRENT_VALUE_ENTRIES;
        private const string CACHE_NAME_STRING_PARAMETER_TEXTS = "sprm_v" + CACHE_VERSION_STRING_PARAMETER_TEXTS;
        private const string CACHE_NAME_INFO_TEXTS = "itxt_v" + CACHE_VERSION_INFO_TEXTS;
        private const string CACHE_NAME_UNIT_TEXTS = "utxt_v" + CACHE_VERSION_UNIT_TEXTS;
        private const string CACHE_NAME_VALUE_DESCRIPTORS = "vdsc_v" + CACHE_VERSION_COMPONENTS_AND_VALUE_DESCRIPTORS;
        private const string CACHE_NAME_COMPONENTS = "comp_v" + CACHE_VERSION_COMPONENTS_AND_VALUE_DESCRIPTORS;

        /// <summary>
        /// One lock per cache: the Has, TrySet and TryGet methods and the delete methods of a cache
        /// all take the same lock, so reads and writes of one cache are serialized while different
        /// caches do not block each other.
        /// </summary>
        private readonly object _MenuEntriesCacheLock = new object();
        private readonly object _ParameterCacheLock = new object();
        private readonly object _CurrentValuesMetaCacheLock = new object();
        private readonly object _StringParameterTextsCacheLock = new object();
        private readonly object _InfoTextsCacheLock = new object();
        private readonly object _UnitTextsCacheLock = new object();
        private readonly object _ValueDescriptorsLock = new object();
        private readonly object _ComponentsLock = new object();
        private readonly object _CurrentLogsCacheLock = new object();

        /// <summary>
        /// Kept in memory only, newest entry first; it never goes through the cache manager, so
        /// DeleteCaches and the directory cleanup leave it untouched, and it lasts only as long as
        /// this instance.
        /// </summary>
        private readonly List<ErrorLogEntry> _CurrentLogsCache = new List<ErrorLogEntry>();

        /// <summary>
        /// Instantiates a new <see cref="LegacyCacheDao"/> instance for a specific kind of connection identified by <see cref="softwareVersion"/> and <see cref="boilerId"/>.
        /// </summary>
        /// <param name="softwareVersion">The software version of the boiler.</param>
        /// <param name="language">The language set on the hardware unit.</param>
        /// <exception cref="ArgumentOutOfRangeException">If <see cref="softwareVersion"/> was 0.0.0.0 or <see cref="language"/> was 0.</exception>
        public LegacyCacheDao(Version softwareVersion, Language language, long boilerId)
        {
            // Both checks throw before the cache manager is created, so invalid input never
            // reaches the cache directory.
            if (softwareVersion.Equals(Version.ZeroVersion)) throw new ArgumentOutOfRangeException("softwareVersion", "The software version needs to be set");
            if (language == Language.Default) throw new ArgumentOutOfRangeException("language", "The legacy cache is language specific");

            _Logger = Logging.Logger.Default();
            var cacheKey = new ConnectionCacheKey(softwareVersion, boilerId);
            _CacheManager = new CommunicationCacheManager(cacheKey, language);

            // Runs inside the constructor, so stale files from an older cache format are already
            // gone before any Has or TryGet call can be made.
            CleanupIncompatibleCaches();
        }

        public void Dispose()
        {
            // Releases only the manager; the in-memory log entries are not cleared here.
            _CacheManager?.Dispose();
        }

        /// <summary>
        /// Cache file names are usually versioned. In case of a new cache format, we have to remove the old ones.
        /// We simply delete all caches that don't match the latest identifiers
        /// </summary>
        private void CleanupIncompatibleCaches()
        {
            var directory = _CacheManager.CacheDirectory;
            // A missing directory means nothing has been written yet, so there is nothing to
            // clean.
            if (!Directory.Exists(directory)) return;

            // Whitelist built as cache name plus ".cache"; it has to contain every CACHE_NAME_
            // constant, because any file in the directory not named here is deleted, including
            // files this class never wrote.
            var validCacheFileNames = new[]
            {
                CACHE_NAME_MENU_ENTRIES + ".cache",
                CACHE_NAME_CURRENT_VALUE_ENTRIES + ".cache",
                CACHE_NAME_PARAMETER_ENTRIES + ".cache",
                CACHE_NAME_STRING_PARAMETER_TEXTS + ".cache",
                CACHE_NAME_INFO_TEXTS + ".cache",
                CACHE_NAME_COMPONENTS + ".cache",
                CACHE_NAME_UNIT_TEXTS + ".cache",
                CACHE_NAME_VALUE_DESCRIPTORS + ".cache"
            };

            // The whole loop sits inside one try, so the first failing GetFiles or Delete is
            // logged and any files not yet visited stay in place until the next construction.
            try
            {
                foreach (var filePath in Directory.GetFiles(directory))
                {
                    var fileName = Path.GetFileName(filePath);
                    // Ordinal comparison is case-sensitive: a file named MNUE_V4.cache does not
                    // match and is deleted.
                    if (validCacheFileNames.Any(x => x.Equals(fileName, StringComparison.Ordinal))) continue;

                    _Logger.Info("Deleting incompatible cache file '"+fileName+"'");
                    File.Delete(filePath);
                }
            }
            catch (Exception e)
            {
                _Logger.Error("Failed to cleanup incompatible legacy caches!", e);
            }
        }

        #region Menu entries

        public bool HasMenuEntries()
        {
            lock (_MenuEntriesCacheLock)
            {
                return _CacheManager.Exists(CACHE_NAME_MENU_ENTRIES);
            }
        }

        public bool TrySetMenuEntries(List<MenuListEntryReply> listEntries)
        {
            lock (_MenuEntriesCacheLock)
            {
                // Stores the list under this cache's lock and returns the manager's result; the
                // third argument is true in every Set and Remove call of this class.
                return _CacheManager.Set(CACHE_NAME_MENU_ENTRIES, listEntries, true);
            }
        }

        public bool TryGetMenuEntries(out List<MenuListEntryReply> listEntries)
        {
            lock (_MenuEntriesCacheLock)
            {
                // Both the result and the out value come straight from the manager, taken under
                // the same lock as the Set, so a read never interleaves with a write of this
                // cache.
                return _CacheManager.Get(CACHE_NAME_MENU_ENTRIES, out listEntries);
            }
        }

        #endregion Menu entries

        #region ParameterInfos

        public bool HasParameterEntries()
        {
            lock (_ParameterCacheLock)
            {
                return _CacheManager.Exists(CACHE_NAME_PARAMETER_ENTRIES);
            }
        }

        public bool TrySetParameterEntries(List<ParameterListEntryReply> listEntries)
        {
            lock (_ParameterCacheLock)
            {
                return _CacheManager.Set(CACHE_NAME_PARAMETER_ENTRIES, listEntries, true);
            }
        }

        public bool TryGetParameterEntries(out List<ParameterListEntryReply> listEntries)
        {
            lock (_ParameterCacheLock)
            {
                return _CacheManager.Get(CACHE_NAME_PARAMETER_ENTRIES, out listEntries);
            }
        }

        #endregion ParameterInfos

        #region All-Current values metaInfos

        public bool HasCurrentValuesEntries()
        {
            lock (_CurrentValuesMetaCacheLock)
            {
                return _CacheManager.Exists(CACHE_NAME_CURRENT_VALUE_ENTRIES);
            }
        }

        public bool TrySetCurrentValueEntries(List<CurrentValuesListEntryReply> listEntries)
        {
            lock (_CurrentValuesMetaCacheLock)
            {
                return _CacheManager.Set(CACHE_NAME_CURRENT_VALUE_ENTRIES, listEntries, true);
            }
        }

        public bool TryGetCurrentValueEntries(out List<CurrentValuesListEntryReply> listEntries)
        {
            lock (_CurrentValuesMetaCacheLock)
            {
                return _CacheManager.Get(CACHE_NAME_CURRENT_VALUE_ENTRIES, out listEntries);
            }
        }

        #endregion all-current values metaInfos

        #region String parameter metaInfo

        public bool HasStringParameterTexts()
        {
            lock (_StringParameterTextsCacheLock)
            {
                return _CacheManager.Exists(CACHE_NAME_STRING_PARAMETER_TEXTS);
            }
        }

        public bool TrySetStringParameterTexts(List<StringParameterTextsListEntryReply> listEntries)
        {
            lock (_StringParameterTextsCacheLock)
            {
                return _CacheManager.Set(CACHE_NAME_STRING_PARAMETER_TEXTS, listEntries, true);
            }
        }

        public bool TryGetStringParameterTexts(out List<StringParameterTextsListEntryReply> listEntries)
        {
            lock (_StringParameterTextsCacheLock)
            {
                return _CacheManager.Get(CACHE_NAME_STRING_PARAMETER_TEXTS, out listEntries);
            }
        }

        #endregion String parameter metaInfo

        #region Info texts

        public bool HasInfoTexts()
        {
            lock (_InfoTextsCacheLock)
            {
                return _CacheManager.Exists(CACHE_NAME_INFO_TEXTS);
            }
        }

        public bool TrySetInfoTexts(List<InfoTextListEntryReply> listEntries)
        {
            lock (_InfoTextsCacheLock)
            {
                return _CacheManager.Set(CACHE_NAME_INFO_TEXTS, listEntries, true);
            }
        }

        public bool TryGetInfoTexts(out List<InfoTextListEntryReply> listEntries)
        {
            lock (_InfoTextsCacheLock)
            {
                return _CacheManager.Get(CACHE_NAME_INFO_TEXTS, out listEntries);
            }
        }

        #endregion Info texts

        #region Unit texts

        public bool HasUnitTexts()
        {
            lock (_UnitTextsCacheLock)
            {
                return _CacheManager.Exists(CACHE_NAME_UNIT_TEXTS);
            }
        }

        public bool TrySetUnitTexts(List<UnitTextsListEntryReply> listEntries)
        {
            lock (_UnitTextsCacheLock)
            {
                return _CacheManager.Set(CACHE_NAME_UNIT_TEXTS, listEntries, true);
            }
        }

        public bool TryGetUnitTexts(out List<UnitTextsListEntryReply> listEntries)
        {
            lock (_UnitTextsCacheLock)
            {
                return _CacheManager.Get(CACHE_NAME_UNIT_TEXTS, out listEntries);
            }
        }

        #endregion Unit texts

        #region ValueDescriptors

        public bool HasValueDescriptors()
        {
            lock (_ValueDescriptorsLock)
            {
                return _CacheManager.Exists(CACHE_NAME_VALUE_DESCRIPTORS);
            }
        }

        public bool TrySetValueDescriptors(TreeNode<ValueDescriptorLegacyWrapper> descriptors)
        {
            lock (_ValueDescriptorsLock)
            {
                // The whole tree is stored as one cache entry, with the Serializable wrapper pairs
                // defined above as its node values.
                return _CacheManager.Set(CACHE_NAME_VALUE_DESCRIPTORS, descriptors, true);
            }
        }

        public bool TryGetValueDescriptors(out TreeNode<ValueDescriptorLegacyWrapper> descriptors)
        {
            lock (_ValueDescriptorsLock)
            {
                return _CacheManager.Get(CACHE_NAME_VALUE_DESCRIPTORS, out descriptors);
            }
        }

        #endregion ValueDescriptors

        #region LogEntries

        public bool HasLogEntries()
        {
            lock (_CurrentLogsCacheLock)
            {
                // Answers from the in-memory list, not from the cache manager, unlike every other
                // Has method here.
                return _CurrentLogsCache.Count > 0;
            }
        }

        public bool TrySetLogEntries(IList<ErrorLogEntry> listEntries)
        {
            lock (_CurrentLogsCacheLock)
            {
                // Replaces rather than merges: the old contents are cleared first, then the given
                // entries are appended in their given order, and the method always reports true. A
                // null argument makes AddRange throw after the list has already been cleared.
                _CurrentLogsCache.Clear();
                _CurrentLogsCache.AddRange(listEntries);
                return true;
            }
        }

        public bool TryAddLogEntry(ErrorLogEntry entry)
        {
            lock (_CurrentLogsCacheLock)
            {
                // Duplicates are rejected by ErrorLogEntry's equality, and new entries go to index
                // 0 so the list stays newest first. Example: with [B], adding A gives [A, B] and
                // true, while adding B again returns false and leaves the list unchanged.
                if (_CurrentLogsCache.Contains(entry)) return false;

                _CurrentLogsCache.Insert(0, entry);
                return true;
            }
        }

        public bool TryGetLogEntries(out IList<ErrorLogEntry> listEntries)
        {
            lock (_CurrentLogsCacheLock)
            {
                // Hands out a copy taken under the lock, so callers can enumerate it while other
                // threads add entries; an empty cache still returns true with an empty list.
                listEntries = _CurrentLogsCache.ToList();
                return true;
            }
        }

        #endregion LogEntries

        #region Components

        public bool HasComponents()
        {
            lock (_ComponentsLock)
            {
                return _CacheManager.Exists(CACHE_NAME_COMPONENTS);
            }
        }

        public bool TrySetComponents(List<Component> components)
        {
            lock (_ComponentsLock)
            {
                return _CacheManager.Set(CACHE_NAME_COMPONENTS, components, true);
            }
        }

        public bool TryGetComponents(out List<Component> components)
        {
            lock (_ComponentsLock)
            {
                return _CacheManager.Get(CACHE_NAME_COMPONENTS, out components);
            }
        }

        #endregion Components

        #region delete cache files

        /// <summary>
        /// Removes each persisted cache under its own lock, taken one after another so no two are
        /// held at once; a failed removal is logged and the remaining caches are still processed.
        /// The in-memory log entries are not touched.
        /// </summary>
        public void DeleteCaches()
        {
            //initialData
            lock (_MenuEntriesCacheLock)
            {
                // Checking Exists first keeps a cache that was never written from being logged as
                // a failed deletion.
                if (_CacheManager.Exists(CACHE_NAME_MENU_ENTRIES))
                {
                    if (!_CacheManager.Remove(CACHE_NAME_MENU_ENTRIES, true))
                        _Logger.Error("Failed to delete menu entry infos cache file!");
                }
            }

            lock (_ParameterCacheLock)
            {
                if (_CacheManager.Exists(CACHE_NAME_PARAMETER_ENTRIES))
                {
                    if (!_CacheManager.Remove(CACHE_NAME_PARAMETER_ENTRIES, true))
                        _Logger.Error("Failed to delete parameter meta-info cache file!");
                }
            }

            lock (_StringParameterTextsCacheLock)
            {
                if (_CacheManager.Exists(CACHE_NAME_STRING_PARAMETER_TEXTS))
                {
                    if (!_CacheManager.Remove(CACHE_NAME_STRING_PARAMETER_TEXTS, true))
                        _Logger.Error("Failed to delete string parameter meta-info cache file!");
                }
            }

            lock (_InfoTextsCacheLock)
            {
                if (_CacheManager.Exists(CACHE_NAME_INFO_TEXTS))
                {
                    if (!_CacheManager.Remove(CACHE_NAME_INFO_TEXTS, true))
                        _Logger.Error("Failed to delete info texts cache file!");
                }
            }

            lock (_CurrentValuesMetaCacheLock)
            {
                if (_CacheManager.Exists(CACHE_NAME_CURRENT_VALUE_ENTRIES))
                {
                    if (!_CacheManager.Remove(CACHE_NAME_CURRENT_VALUE_ENTRIES, true))
                        _Logger.Error("Failed to delete current values meta-info cache file!");
                }
            }

            lock (_UnitTextsCacheLock)
            {
                if (_CacheManager.Exists(CACHE_NAME_UNIT_TEXTS))
                {
                    if (!_CacheManager.Remove(CACHE_NAME_UNIT_TEXTS, true))
                        _Logger.Error("Failed to delete unit texts cache file!");
                }
            }

            //valueDescriptors
            lock (_ValueDescriptorsLock)
            {
                if (_CacheManager.Exists(CACHE_NAME_VALUE_DESCRIPTORS))
                {
                    if (!_CacheManager.Remove(CACHE_NAME_VALUE_DESCRIPTORS, true))
                        _Logger.Error("Failed to delete value descriptors cache file!");
                }
            }

            lock (_ComponentsLock)
            {
                if (_CacheManager.Exists(CACHE_NAME_COMPONENTS))
                {
                    if (!_CacheManager.Remove(CACHE_NAME_COMPONENTS, true))
                        _Logger.Error("Failed to delete components cache file!");
                }
            }
        }

        /// <summary>
        /// Conditional("DEBUG") makes the compiler drop calls to this method from callers built
        /// without the DEBUG symbol, so in such builds the caches stay in place.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public void DeleteValueDescriptorCaches()
        {
            lock (_ValueDescriptorsLock)
            {
                if (_CacheManager.Exists(CACHE_NAME_VALUE_DESCRIPTORS))
                {
                    if (!_CacheManager.Remove(CACHE_NAME_VALUE_DESCRIPTORS, true))
                        _Logger.Error("Failed to delete value descriptors cache file!");
                }
            }
            // Components are removed along with the value descriptors because both cache names
            // carry the same version.
            lock (_ComponentsLock)
            {
                if (_CacheManager.Exists(CACHE_NAME_COMPONENTS))
                {
                    if (!_CacheManager.Remove(CACHE_NAME_COMPONENTS, true))
                        _Logger.Error("Failed to delete components cache file!");
                }
            }
        }

        #endregion delete cache files
    }
}
