/*
 * Keeps saved connection entries (history, favorites, autostart) in a database file under the
 * cache root. Every public call takes one shared lock and opens its own short-lived DAO, read-only
 * for queries and writable for changes. Most methods log exceptions and return an empty list, null
 * or false instead of throwing. Adding a new entry trims the oldest plain history entries above 30
 * and raises OnCacheKeyAbandoned for removed cache keys. An in-memory table maps connection IDs to
 * entry IDs, and SetConnectionName and ResolveConnectionName can only find an entry after
 * RegisterCustomConnectionNameMapping has added it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CDE.MVVM.Command;
using Communication.Common.Caching;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Logging;
using Visualization.App.Model.History.Dao;
using Visualization.App.Utils;

namespace Visualization.App.Model.History
{
    internal class ConnectionEntriesModel : IConnectionEntriesModel
    {
        /// <summary>
        /// Raised synchronously from AddOrUpdateEntry while _AccessLock is still held, so handlers
        /// run on the calling thread before that call returns.
        /// </summary>
        public event EventHandler<OnCacheKeyAbandonedEventArgs>? OnCacheKeyAbandoned;

        private readonly string _DbFilePath =
            Path.Combine(CacheDirectoryUtil.CacheRootDir, "connections.db");
        /// <summary>
        /// Guards both the database file and the lookup table. Monitor locks are reentrant, so
        /// AddOrUpdateEntry can call GetHistoryEntries while already holding this lock.
        /// </summary>
        private readonly object _AccessLock = new object();
        /// <summary>
        /// Maps a connection ID to a ConnectionEntry.Id. It lives only in memory and is filled and
        /// emptied through the custom-name mapping methods.
        /// </summary>
        private readonly Dictionary<string, long> _ConnectionEntryLookupTable = new Dictionary<string, long>();

        public ConnectionEntriesModel()
        {
            // Runs the DAO migration on the database file before any other method of this instance
            // can open it.
            ConnectionEntryDao.MigratePendingChanges(_DbFilePath);
        }

        public IReadOnlyList<ConnectionEntry> GetHistoryEntries(int limit)
        {
            try
            {
                lock (_AccessLock)
                {
                    using ConnectionEntryDao connectionEntryDao = GetEntryDao(true);
                    // The DAO is disposed when the using scope ends, so the returned list must be
                    // fully materialized by the DAO.
                    return connectionEntryDao.GetHistoryEntries(limit);
                }
            }
            catch (Exception e)
            {
                Logger.Default().Error("[ConnectionEntriesModel.GetHistoryEntries] An exception occurred.", e);
                // On any failure the caller gets an empty list, not an exception.
                return new List<ConnectionEntry>(0);
            }
        }

        public IReadOnlyList<ConnectionEntry> GetFavoriteEntries()
        {
            try
            {
                lock (_AccessLock)
                {
                    using ConnectionEntryDao connectionEntryDao = GetEntryDao(true);
                    return connectionEntryDao.GetAllFavoriteEntries();
                }
            }
            catch (Exception e)
            {
                Logger.Default().Error("[ConnectionEntriesModel.GetFavoriteEntries] An exception occurred.", e);
                return new List<ConnectionEntry>(0);
            }
        }

        public IReadOnlyList<ConnectionEntry> GetAutostartEntries()
        {
            try
            {
                lock (_AccessLock)
                {
                    using ConnectionEntryDao connectionEntryDao = GetEntryDao(true);
                    return connectionEntryDao.GetAllAutostartEntries();
                }
            }
            catch (Exception e)
            {
                Logger.Default().Error("[ConnectionEntriesModel.GetAutostartEntries] An exception occurred.", e);
                return new List<ConnectionEntry>(0);
            }
        }

        /// <summary>
        /// Unlike the other public methods this has no try/catch, so database or IoC failures
        /// propagate to the caller.
        /// </summary>
        public IReadOnlyList<ConnectionCacheKey> GetAllUsedCacheKeys()
        {
            lock (_AccessLock)
            {
                // The cache entries in the db can be out of sync with the cache entries used by the connection instances.
                // This happens e.g. when an ip connection detects that a short hostname indeed resolves to a fully
                // qualified one and thus migrates the cache entry. To find all leftover cache entries, we therefore have to combine
                // the known cached key from the db and the ones from the currently active connections.

                IEnumerable<ConnectionCacheKey> availableConnectionCacheKeys =
                    SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().AvailableConnections.Values
                        .Select(x => x.ConnectionInfo.CacheKey);

                using ConnectionEntryDao connectionEntryDao = GetEntryDao(true);

                // Active-connection keys are converted to CacheKey so Distinct compares values of
                // one type. The combined set is then converted back to ConnectionCacheKey.
                return connectionEntryDao
                    .GetHistoryEntries(int.MaxValue)
                    .Concat(connectionEntryDao.GetAllFavoriteEntries())
                    .Concat(connectionEntryDao.GetAllAutostartEntries())
                    .Select(x => x.CacheKey)
                    .Concat(availableConnectionCacheKeys.Select(CacheKey.FromConnectionCacheKey))
                    .Distinct()
                    .Select(CacheKey.ToConnectionCacheKey)
                    .ToList(); // don't return lazy-evaluating iterator, since dispose is called here
            }
        }

        /// <summary>
        /// Returns true after an update, or after an insert followed by any trimming. Returns false
        /// only when an exception is caught, including one from a trimming step.
        /// </summary>
        public bool AddOrUpdateEntry(ConnectionEntry entry)
        {
            try
            {
                lock (_AccessLock)
                {
                    using ConnectionEntryDao connectionEntryDao = GetEntryDao(false);

                    // Returns true without trimming when the DAO call reports false (an update).
                    // SetConnectionName reads a true result from the same call as a new insert, so
                    // only a brand-new entry goes on to trimming.
                    if (!connectionEntryDao.UpdateOrInsertConnectionEntry(entry))
                    {
                        return true;
                    }

                    // This reuses the public method, which opens a second read-only DAO while the
                    // writable one is still open. If that read fails, it logs and returns an empty
                    // list, so no trimming happens. Sorting ascending by LastUsed puts the oldest
                    // entry at index 0.
                    List<ConnectionEntry> dbEntries = GetHistoryEntries(int.MaxValue)
                        .Where(x => !x.IsAutostart && !x.IsFavorite)
                        .OrderBy(x => x.LastUsed)
                        .ToList();

                    const int maxDbStoreEntries = 30;
                    // Only entries that are neither favorite nor autostart count toward the limit.
                    // For example, 32 such entries give removalCount 2, and 30 or fewer return
                    // immediately.
                    if (dbEntries.Count <= maxDbStoreEntries) return true;

                    Logger.Default().Info($"Maximum amount of history entries reached ({dbEntries.Count} entries).");
                    int removalCount = dbEntries.Count - maxDbStoreEntries;

                    ILog log = Logger.Default();
                    // Each pass removes the current oldest entry from the list and then from the
                    // database.
                    for (int i = 0; i < removalCount && dbEntries.Count > 0; i++)
                    {
                        ConnectionEntry removeEntry = dbEntries[0];
                        dbEntries.RemoveAt(0);

                        log.Info($"Auto-removing history entry {removeEntry.DeviceName} (last used {removeEntry.LastUsed})");
                        // A failed delete is only logged. The loop still continues, and the
                        // abandoned-key check still runs for that entry.
                        if (!connectionEntryDao.DeleteEntry(removeEntry))
                        {
                            log.Warn("Auto-removal of history entry failed.");
                        }

                        // Only the remaining plain history entries in this list are checked. Keys
                        // held by favorite or autostart entries, or by active connections, are not
                        // considered here.
                        if (!dbEntries.Where(x => x.CacheKey != null).Any(x => x.CacheKey.Equals(removeEntry.CacheKey)))
                        {
                            log.Info("Cache key is not in use any more. Raising OnCacheKeyAbandoned event.");
                            OnCacheKeyAbandoned?.Invoke(this, new OnCacheKeyAbandonedEventArgs(CacheKey.ToConnectionCacheKey(removeEntry.CacheKey)));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Default().Error("[ConnectionEntriesModel.AddOrUpdateEntry] An exception occurred.", e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes one entry. If it was an autostart entry and no autostart entries remain,
        /// autostart is turned off after the lock is released.
        /// </summary>
        public bool DeleteEntry(ConnectionEntry entry)
        {
            bool removeAutostart = false;

            try
            {
                lock (_AccessLock)
                {
                    using ConnectionEntryDao connectionEntryDao = GetEntryDao(false);
                    bool entriesDeleted = connectionEntryDao.DeleteEntry(entry);
                    if (entriesDeleted && entry.IsAutostart)
                    {
                        // Re-reads through the same writable DAO after the delete, so the count
                        // already excludes the removed entry.
                        removeAutostart = connectionEntryDao.GetAllAutostartEntries().Count == 0;
                    }

                    return entriesDeleted;
                }
            }
            catch (Exception e)
            {
                Logger.Default().Error("[ConnectionEntriesModel.DeleteEntry] An exception occurred.", e);
                return false;
            }
            finally
            {
                // This runs in finally, after the return value is computed and the lock is
                // released. removeAutostart is only true when the delete succeeded.
                if (removeAutostart)
                {
                    var errorHandler = SimpleIoc.Default.GetInstance<IErrorHandler>();
                    // The autostart change runs on a thread-pool task without being awaited, and
                    // failures go to the registered IErrorHandler.
                    TaskUtilities.FireAndForgetSafeAsync(
                        Task.Run(() => {AutostartManager.HandleAutostart(false);}), errorHandler);
                }
            }
        }

        public bool RegisterCustomConnectionNameMapping(string connectionId, ConnectionEntry entry)
        {
            try
            {
                lock (_AccessLock)
                {
                    // Dictionary.Add throws on a duplicate or null connectionId. The catch below
                    // turns that into a false result and leaves any existing mapping unchanged.
                    _ConnectionEntryLookupTable.Add(connectionId, entry.Id);
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.Default().Error("[ConnectionEntriesModel.RegisterCustomConnectionNameMapping] An exception occurred.", e);
                return false;
            }
        }

        public void RemoveCustomConnectionNameMapping(string connectionId)
        {
            try
            {
                lock (_AccessLock)
                {
                    // A missing key is only warned about, so removing twice is harmless.
                    if (!_ConnectionEntryLookupTable.Remove(connectionId))
                        Logger.Default().Warn("[ConnectionEntriesModel.RemoveCustomConnectionNameMapping] Key not found.");
                }
            }
            catch (Exception e)
            {
                Logger.Default().Error("[ConnectionEntriesModel.RemoveCustomConnectionNameMapping] An exception occurred.", e);
            }
        }

        /// <summary>
        /// Every failure here, including an unregistered connectionId or a deleted entry, is logged
        /// and swallowed, so callers cannot tell whether the name was stored.
        /// </summary>
        public void SetConnectionName(string connectionId, string name, bool isCustomName)
        {
            try
            {
                lock (_AccessLock)
                {
                    if (!_ConnectionEntryLookupTable.TryGetValue(connectionId, out long id))
                    {
                        // Thrown only to reach the catch below. The caller never sees it.
                        throw new KeyNotFoundException("Did not find the entry ID in the lookup table. Make sure to register the connection in the lookup table!");
                    }

                    using ConnectionEntryDao connectionEntryDao = GetEntryDao(false);
                    ConnectionEntry? entry = connectionEntryDao.GetEntry(id);
                    if (entry == null)
                    {
                        throw new KeyNotFoundException("Did not find any connection entry with the given ID. Cannot update connection name.");
                    }

                    entry.DeviceName = name;
                    entry.IsCustomDeviceName = isCustomName;

                    // The new row is only logged and is left in the database.
                    if (connectionEntryDao.UpdateOrInsertConnectionEntry(entry))
                    {
                        Logger.Default().Error("A new connection entry was created while trying to update the name of an existing one.");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Default().Error("[ConnectionEntriesModel.SetConnectionName] An exception occurred.", e);
            }
        }

        /// <summary>
        /// Returns the stored device name and its custom flag. An unregistered connectionId or a
        /// missing entry throws KeyNotFoundException. Other errors are logged and yield an empty
        /// name with false.
        /// </summary>
        public (string, bool) ResolveConnectionName(string connectionId)
        {
            try
            {
                lock (_AccessLock)
                {
                    if (!_ConnectionEntryLookupTable.TryGetValue(connectionId, out long id))
                    {
                        throw new KeyNotFoundException("Did not find the entry ID in the lookup table. Make sure to register the connection in the lookup table!");
                    }

                    using ConnectionEntryDao connectionEntryDao = GetEntryDao(true);
                    ConnectionEntry? entry = connectionEntryDao.GetEntry(id);
                    if (entry == null)
                    {
                        throw new KeyNotFoundException("Did not find any connection entry with the given ID. Cannot read connection name.");
                    }

                    return (entry.DeviceName, entry.IsCustomDeviceName);
                }
            }
            catch (KeyNotFoundException)
            {
                // Rethrows both lookup misses so the general handler below does not swallow them.
                throw;
            }
            catch (Exception e)
            {
                Logger.Default().Error("[ConnectionEntriesModel.ResolveConnectionName] An exception occurred.", e);
            }

            // error while reading the entry -> return default
            return (string.Empty, false);
        }

        /// <summary>
        /// Returns null both when no entry has this ID and when reading fails, so callers cannot
        /// tell the two apart.
        /// </summary>
        public ConnectionEntry? GetEntryById(long id)
        {
            try
            {
                lock (_AccessLock)
                {
                   using ConnectionEntryDao connectionEntryDao = GetEntryDao(true);
                   return connectionEntryDao.GetEntry(id);
                }
            }
            catch (Exception e)
            {
                Logger.Default().Error("[ConnectionEntriesModel.GetEntryById] An exception occurred.", e);
                return null;
            }
        }

        /// <summary>
        /// Creates a new DAO for each call. Ownership passes to the caller, which disposes it
        /// through a using declaration.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private ConnectionEntryDao GetEntryDao(bool isReadonlyAccess) => new ConnectionEntryDao(_DbFilePath, isReadonlyAccess);
    }

    /// <summary>
    /// Carries the cache key of a history entry removed by trimming.
    /// </summary>
    internal class OnCacheKeyAbandonedEventArgs : EventArgs
    {
        public ConnectionCacheKey CacheKey { get; }

        public OnCacheKeyAbandonedEventArgs(ConnectionCacheKey cacheKey)
        {
            CacheKey = cacheKey;
        }
    }
}
