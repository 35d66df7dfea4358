/*
 * Resolves display texts from two sources: the app's embedded resources for the current UI
 * culture, and per-connection text dictionaries held in CacheManager instances keyed by
 * ConnectionCacheKey. For a connection, ShouldLoadLanguageFile looks in memory first and then in
 * the cache file on disk, after deleting files of other format versions. It returns true only when
 * the texts must be fetched; the fetched dictionary comes back through OnLanguageFileReceived and
 * is stored by WriteLanguageCache. SetCulture switches the process culture and the key name used
 * for all later reads and writes, and removing a connection data source drops that connection's
 * in-memory cache.
 */
using Communication;
using Communication.Common.Caching;
using Communication.Common.Data;
using Communication.Common.Data.Text;
using Communication.Plugin;
using GalaSoft.MvvmLight;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.Caching;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Visualization.App.Model.Common.DataSources.Events;
using Visualization.App.Model.Common.DataSources.Manager;

namespace Visualization.App.Model.Common.Localization
{
    class LanguageManager : DataSourceAsyncEventListenerAdapter, ILanguageManager, ILanguageFileHandler, ILanguageFileResolver
    {
        /// <summary>
        /// Shared by every CacheManager created here: an entry expires after five minutes without
        /// access.
        /// </summary>
        private static readonly CacheItemPolicy CACHE_POLICY = new CacheItemPolicy
        {
            SlidingExpiration = TimeSpan.FromMinutes(5)
        };
        private readonly log4net.ILog _Logger = Logging.Logger.Default();

        private const string RESOURCE = "Visualization.App.Resources.Localization.Resources";

        private const string LANGUAGE_FILENAME = "lang";
        /// <summary>
        /// Part of every cache file name, so raising it leaves existing files unmatched and lets
        /// CleanupIncompatibleCache delete them.
        /// </summary>
        private const int LANGUAGE_FILE_VERSION = 9;
        private readonly RegionInfo _RegionInfo;
        private CultureInfo _CultureInfo;
        private readonly ResourceManager _ResourceManager;
        /// <summary>
        /// One CacheManager per connection, created only outside design mode, so it stays null in
        /// the designer.
        /// </summary>
        private readonly ConcurrentDictionary<ConnectionCacheKey, CacheManager> _ConnectionCaches;
        /// <summary>
        /// Key of the texts entry inside each connection cache, built from the current culture's
        /// language and rebuilt by SetCulture.
        /// </summary>
        private string _CacheKeyName;

        protected event EventHandler LanguageChanged;
        private readonly object _LanguageChangedLock = new object();

        public LanguageManager(IDataSourceManager dataSourceManager = null)
        {
            _RegionInfo = RegionInfo.CurrentRegion;
            _CultureInfo = CultureInfo.CurrentUICulture;

            _ResourceManager = new ResourceManager(RESOURCE, typeof(LanguageManager).Assembly);

            // Registers the resource lookup through which AppResourceTextId texts resolve
            // themselves, which GetString(ITextId, ...) relies on.
            AppResourceTextId.SetCustomResolveFunction(GetString);

            if (!ViewModelBase.IsInDesignModeStatic)
            {
                _CacheKeyName = GetCacheFileName(_CultureInfo.ToLanguage());
                _ConnectionCaches = new ConcurrentDictionary<ConnectionCacheKey, CacheManager>();

                dataSourceManager?.SubscribeToEvents(this);
            }
        }

        [SuppressMessage("ReSharper", "InconsistentlySynchronizedField")]
        event EventHandler ILanguageManager.LanguageChanged
        {
            add { lock (_LanguageChangedLock) LanguageChanged += value; }
            remove { lock (_LanguageChangedLock) LanguageChanged -= value; }
        }

        public RegionInfo GetRegionInfo()
            => _RegionInfo;

        public CultureInfo GetCulture()
            => _CultureInfo;

        public void SetCulture(CultureInfo cultureInfo)
        {
            if (cultureInfo == null)
            {
                Logging.Logger.Default().Fatal("Tried to assign null culture info as app culture.");
                return;
            }

            try
            {
                // Picking only the installed UI culture's language selects the installed culture
                // itself, keeping its region: choosing "de" while "de-AT" is installed gives
                // "de-AT".
                if (cultureInfo.IsNeutralCulture &&
                    cultureInfo.TwoLetterISOLanguageName.Equals(CultureInfo.InstalledUICulture.TwoLetterISOLanguageName,
                    StringComparison.OrdinalIgnoreCase))
                {
                    cultureInfo = CultureInfo.InstalledUICulture;
                }

                // Sets both the current thread and the defaults for new threads; a failure is only
                // logged, and the manager's own culture is still updated below.
                CultureInfo.CurrentUICulture = cultureInfo;
                CultureInfo.CurrentCulture = cultureInfo;
                CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
                CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;

                Thread.CurrentThread.CurrentUICulture = cultureInfo;
                Thread.CurrentThread.CurrentCulture = cultureInfo;
            }
            catch (Exception ex)
            {
                _Logger.Error("Failed to set default (UI) culture for threads.", ex);
            }

            // An unchanged culture raises no event and keeps the key name.
            if (Equals(_CultureInfo, cultureInfo))
                return;

            // Connection caches already in memory are kept; only the key name used for later reads
            // and writes changes.
            if (_ConnectionCaches != null && !_ConnectionCaches.IsEmpty)
            {
                _Logger.Warn("Language changed with active connections!");
            }

            _CacheKeyName = GetCacheFileName(cultureInfo.ToLanguage());
            _CultureInfo = cultureInfo;

            LanguageChanged?.Invoke(this, EventArgs.Empty);
        }

        public string GetString(string resourceKey)
            => _ResourceManager.GetString(resourceKey, _CultureInfo);

        /// <summary>
        /// A null key, an unknown connection or a missing texts entry gives an empty string rather
        /// than an exception.
        /// </summary>
        public string GetString(ITextId resourceKey, ConnectionCacheKey connectionKey)
        {
            if (resourceKey == null)
            {
                return string.Empty;
            }

            if (resourceKey is AppResourceTextId customResourceKey)
            {
                return customResourceKey.ResolveText();
            }

            if (!_ConnectionCaches.TryGetValue(connectionKey, out var cache))
            {
                return string.Empty;
            }

            // A failed Get is only logged; the null check below decides whether to give up.
            if (!cache.Get(_CacheKeyName, out Dictionary<TextId, string> textsMap))
            {
                _Logger.Error("Cache manager could not fetch the texts cache!");
            }

            if (textsMap == null)
            {
                _Logger.Error("Cache manager could not fetch the texts cache!");

                return string.Empty;
            }

            // The callback handles keys missing from the map: a plain key starting with "unit_"
            // gets an empty text, any other plain key shows as itself, for example "alarm_1" as
            // "alarm_1". The value is stored in the fetched map, so a later lookup on that map
            // finds it instead of logging again. Other ITextId kinds give an empty string.
            return resourceKey.ResolveText(textsMap, textId =>
            {
                if (textId is TextId plainTextId)
                {
                    if (plainTextId.Key.StartsWith("unit_", StringComparison.Ordinal))
                    {
                        _Logger.Warn($"Text for key '{resourceKey}' (unit) not found! Appending empty value, to avoid flooding the logs.");
                        textsMap[plainTextId] = string.Empty;
                        return string.Empty;
                    }
                    else
                    {
                        _Logger.Warn($"Text for key '{resourceKey}' not found! Appending key as value, to avoid flooding the logs.");
                        textsMap[plainTextId] = plainTextId.Key;
                        return plainTextId.Key;
                    }
                }

                _Logger.Warn($"Text for key '{resourceKey}' (type: {textId?.GetType().Name}) not found!");

                return string.Empty;
            });
        }

        /// <summary>
        /// Overwrites the entry in an existing connection cache; otherwise it builds a CacheManager
        /// in the directory for this connection and language, fills it and registers it. Any
        /// failure returns false and disposes a cache created here, including when another thread
        /// registered a cache for the key first and TryAdd fails.
        /// </summary>
        public bool WriteLanguageCache(ConnectionCacheKey connectionKey, Language language, IReadOnlyDictionary<TextId, string> languageFile)
        {
            try
            {
                if (_ConnectionCaches.TryGetValue(connectionKey, out var cache))
                {
                    if (!cache.Set(_CacheKeyName, languageFile, true))
                    {
                        _Logger.Error($"Failed to update language cache for {connectionKey}");
                        return false;
                    }
                }
                else
                {
                    var cacheDirectory = CacheDirectoryUtil.GetCacheDirectory(connectionKey, language);

                    cache = new CacheManager(_CacheKeyName, CACHE_POLICY, cacheDirectory);

                    if (!cache.Set(_CacheKeyName, languageFile, true))
                    {
                        _Logger.Error($"Failed to set language cache for {connectionKey}");
                        cache.Dispose();
                        return false;
                    }

                    if (!_ConnectionCaches.TryAdd(connectionKey, cache))
                    {
                        _Logger.Error("Failed to add language cache manager");
                        cache.Dispose();
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                _Logger.Error($"Failed to write language cache for {connectionKey}", ex);
                return false;
            }

            return true;
        }

        public override Task OnDataSourceRemoveAsync(DataSourceRemoveEventArgs eventArgs)
        {
            // Sources that are not connections are ignored, and only the in-memory cache is
            // dropped; files on disk stay for a later LoadLanguageCache.
            if (!eventArgs.IsConnection)
                return Task.FromResult(true);

            var cacheKey = eventArgs.CacheKey;

            if (!cacheKey.HasValue)
            {
                _Logger.Error("Failed to remove language cache from memory after connection was removed. Cache key was not provided.");
                return Task.FromResult(false);
            }

            if (!_ConnectionCaches.TryRemove(cacheKey.Value, out var removedCache))
            {
                _Logger.Warn("Failed to remove language cache from memory after connection was removed.");
            }
            else
            {
                removedCache?.Dispose();
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// A language code "DE" gives "langv9-DE", and with ".cache" appended this is the file name
        /// the cleanup patterns match.
        /// </summary>
        private static string GetCacheFileName(Language language)
            => $"{LANGUAGE_FILENAME}v{LANGUAGE_FILE_VERSION}-{language.ToLanguageCode()}";

        /// <summary>
        /// Deletes files named like langv&lt;number&gt;-XX.cache whose version differs from
        /// LANGUAGE_FILE_VERSION: langv8-DE.cache is removed, while langv9-DE.cache and unrelated
        /// files stay. The first pattern spells out "lang" itself, so it must follow
        /// LANGUAGE_FILENAME. Any IO error ends the sweep and is only logged.
        /// </summary>
        private void CleanupIncompatibleCache(string cacheDirectory)
        {
            try
            {
                if (!Directory.Exists(cacheDirectory))
                {
                    return;
                }

                var allCacheFiles = Directory.GetFiles(cacheDirectory);

                var generalLangVFilenameRegex = new Regex(@"langv\d+-[A-Z]{2}\.cache");

                var currentLangVFilenameRegex = new Regex($@"{LANGUAGE_FILENAME}v{LANGUAGE_FILE_VERSION}-[A-Z]{{2}}\{".cache"}");
                foreach (var cacheFileFullPath in allCacheFiles)
                {
                    var filename = Path.GetFileName(cacheFileFullPath);

                    if (filename == null || !generalLangVFilenameRegex.IsMatch(filename) || currentLangVFilenameRegex.IsMatch(filename))
                        continue;

                    File.Delete(cacheFileFullPath);
                    _Logger.Info($"Removed outdated language cache file '{filename}'");
                }
            }
            catch (Exception ex)
            {
                _Logger.Error("Failed to cleanup (remove incompatible files) the cache directory.", ex);
            }
        }

        /// <summary>
        /// True only when a non-empty dictionary was read from disk and its cache registered in
        /// memory. A missing file returns false without logging; a failed read, an empty dictionary
        /// or a key already registered is logged, and the created cache is disposed.
        /// </summary>
        private bool LoadLanguageCache(ConnectionCacheKey cacheKey, Language language)
        {
            var cacheDirectory = CacheDirectoryUtil.GetCacheDirectory(cacheKey, language);
            var languageFileName = $"{GetCacheFileName(language)}.cache";

            var languageCacheFileFullPath = Path.Combine(cacheDirectory, languageFileName);

            // Runs before the existence check, so outdated files are removed even when no current
            // file exists.
            CleanupIncompatibleCache(cacheDirectory);

            if (!File.Exists(languageCacheFileFullPath))
            {
                return false;
            }

            CacheManager cache = null;
            try
            {
                cache = new CacheManager(_CacheKeyName, CACHE_POLICY, cacheDirectory);

                if (!cache.Get(_CacheKeyName, out Dictionary<TextId, string> textDict))
                {
                    throw new Exception($"Cache manager could not fetch the texts cache!");
                }

                // An empty dictionary counts as a failed load, so the caller fetches the texts
                // again.
                if (textDict.Count == 0)
                {
                    throw new Exception("Empty language cache loaded.");
                }

                if (!_ConnectionCaches.TryAdd(cacheKey, cache))
                {
                    throw new Exception("Failed to add cache manager instance to language manager.");
                }
            }
            catch (Exception ex)
            {
                _Logger.Error("Failed to load language file.", ex);
                cache?.Dispose();
                return false;
            }

            return true;
        }

        /// <summary>
        /// True means the caller must fetch the language file; a memory hit or a successful disk
        /// load returns false, and the disk load also registers the cache.
        /// </summary>
        public bool ShouldLoadLanguageFile(ConnectionCacheKey forCacheKey, Language language)
        {
            if (_ConnectionCaches.ContainsKey(forCacheKey))
            {
                _Logger.Debug("Found language file in memory cache.");

                return false;
            }

            return !LoadLanguageCache(forCacheKey, language);
        }

        /// <summary>
        /// Returns WriteLanguageCache's success flag for the fetched dictionary.
        /// </summary>
        public bool OnLanguageFileReceived(ConnectionCacheKey cacheKey, Language language, IReadOnlyDictionary<TextId, string> languageFile)
        {
            return WriteLanguageCache(cacheKey, language, languageFile);
        }
    }
}
