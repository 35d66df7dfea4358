/*
 * Contract for stored connection entries behind the history, favorite and autostart lists, plus
 * per-connection display names. Entries are added, updated and deleted, or found by a numeric id.
 * Names are keyed by a string connection id, which can be mapped to an entry. OnCacheKeyAbandoned
 * reports a cache key falling out of use.
 */
using System.Collections.Generic;
using Communication.Common.Caching;
using Visualization.App.Model.History.Dao;

namespace Visualization.App.Model.History
{
    internal interface IConnectionEntriesModel
    {
        /// <summary>
        /// Declared history bound; GetHistoryEntries defaults its limit to int.MaxValue, so
        /// omitting the limit sets no cap.
        /// </summary>
        public const int MAX_HISTORY_ENTRIES = 30;

        event System.EventHandler<OnCacheKeyAbandonedEventArgs> OnCacheKeyAbandoned;

        IReadOnlyList<ConnectionEntry> GetHistoryEntries(int limit = int.MaxValue);

        IReadOnlyList<ConnectionEntry> GetFavoriteEntries();

        IReadOnlyList<ConnectionEntry> GetAutostartEntries();

        IReadOnlyList<ConnectionCacheKey> GetAllUsedCacheKeys();

        bool AddOrUpdateEntry(ConnectionEntry entry);

        bool DeleteEntry(ConnectionEntry entry);

        bool RegisterCustomConnectionNameMapping(string connectionId, ConnectionEntry entry);

        void RemoveCustomConnectionNameMapping(string connectionId);

        void SetConnectionName(string connectionId, string name, bool isCustomName);

        (string connectionName, bool isCustomName) ResolveConnectionName(string connectionId);

        ConnectionEntry GetEntryById(long id);
    }
}
