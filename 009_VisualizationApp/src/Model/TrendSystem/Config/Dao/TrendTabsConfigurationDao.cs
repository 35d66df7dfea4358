/*
 * Stores the trend tab settings in a LiteDB database held either in a file or in a memory stream.
 * Tab infos and source access times each sit in one fixed collection. The line configurations of
 * each tab sit in their own collection named after the tab id, so a tab's lines go with one
 * collection drop. Every read copies its results into a list before returning. Line upserts match
 * stored lines by CombinedId and reuse the stored DatabaseId, so callers may pass fresh objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LiteDB;
using Visualization.App.Model.TrendSystem.Config.Tabs;

namespace Visualization.App.Model.TrendSystem.Config.Dao
{
    /// <summary>
    /// Keeps the trend tabs in LiteDB: one collection of tab infos, one collection of line
    /// configurations per tab, and the access times of the sources.
    /// </summary>
    internal sealed class TrendTabsConfigurationDao : ITrendTabsConfigurationDao
    {
        private const string TABS_COLLECTION = "tabs";
        private const string ACCESS_COLLECTION = "access";
        private const string LINES_COLLECTION_PREFIX = "lines_";

        private readonly LiteDatabase _Database;

        /// <summary>
        /// Without a file path the database lives in memory only.
        /// </summary>
        public TrendTabsConfigurationDao(string filePath = null)
        {
            // With no path the data lives in a memory stream and is gone once the database is
            // disposed; a path opens the file with LiteDB's shared connection type.
            _Database = filePath == null
                ? new LiteDatabase(new MemoryStream())
                : new LiteDatabase(new ConnectionString { Filename = filePath, Connection = ConnectionType.Shared });
        }

        private ILiteCollection<TrendTabInfo> Tabs => _Database.GetCollection<TrendTabInfo>(TABS_COLLECTION);

        private ILiteCollection<AccessInfo> AccessInfos => _Database.GetCollection<AccessInfo>(ACCESS_COLLECTION);

        private ILiteCollection<TrendLineConfiguration> Lines(int tabId) => _Database.GetCollection<TrendLineConfiguration>(LINES_COLLECTION_PREFIX + tabId);

        public IEnumerable<TrendTabInfo> GetTabInfos() => Tabs.FindAll().ToList();

        public TrendTabInfo GetTabInfo(int tabId) => Tabs.FindById(tabId);

        public bool UpsertTabInfo(TrendTabInfo info) => Tabs.Upsert(info);

        public bool DropTab(int tabId)
        {
            // The lines collection goes first. The result reports only whether a tab info with
            // that id was deleted, so a missing tab returns false even though any lines collection
            // under its id is dropped.
            _Database.DropCollection(LINES_COLLECTION_PREFIX + tabId);
            return Tabs.Delete(tabId);
        }

        public IEnumerable<AccessInfo> GetAccessInfos() => AccessInfos.FindAll().ToList();

        public void UpsertAccessInfos(IEnumerable<string> sourceIds, DateTime timestamp)
        {
            foreach (var sourceId in sourceIds)
            {
                // Looks up the stored record for the key, and a new one is built only when none
                // exists. A source id that appears twice in the input finds the record upserted on
                // its first pass, so no duplicate is stored.
                var info = AccessInfos.FindOne(x => x.AccessKey == sourceId) ?? new AccessInfo(sourceId, 0);
                info.Timestamp = timestamp.Ticks;
                AccessInfos.Upsert(info);
            }
        }

        public bool DeleteAccessInfo(AccessInfo info) => AccessInfos.Delete(info.Id);

        public IEnumerable<TrendLineConfiguration> GetTrendLineConfigurations(int tabId)
            => Lines(tabId).FindAll().OrderBy(x => x.SortingIndex).ToList();

        public IEnumerable<TrendLineConfiguration> GetTrendLineConfigurations(int tabId, string sourceId, bool onlySelected = false)
            => GetTrendLineConfigurations(tabId, new[] { sourceId }, onlySelected);

        public IEnumerable<TrendLineConfiguration> GetTrendLineConfigurations(int tabId, IEnumerable<string> sourceIds, bool onlySelected = false)
        {
            var ids = new HashSet<string>(sourceIds);
            return GetTrendLineConfigurations(tabId).Where(x => ids.Contains(x.SourceId) && (!onlySelected || x.IsSelected)).ToList();
        }

        /// <summary>
        /// A configuration is matched by its source and value id; returns the number of new ones.
        /// </summary>
        public int UpsertTrendLineConfigurations(int tabId, IEnumerable<TrendLineConfiguration> lineConfigurations)
        {
            var collection = Lines(tabId);
            var existing = collection.FindAll().ToDictionary(x => x.CombinedId);
            int inserted = 0;
            foreach (var configuration in lineConfigurations)
            {
                if (existing.TryGetValue(configuration.CombinedId, out var stored))
                {
                    // Taking the stored id makes Update replace that document; the caller's object
                    // is changed in place.
                    configuration.DatabaseId = stored.DatabaseId;
                    collection.Update(configuration);
                }
                else
                {
                    // Cleared so that a configuration read from another tab's collection, as when
                    // a tab is duplicated, does not bring that tab's id into this one.
                    configuration.DatabaseId = 0;
                    collection.Insert(configuration);
                    // Recorded so that a second entry with the same CombinedId in one batch counts
                    // as an update, not as another insert.
                    existing[configuration.CombinedId] = configuration;
                    inserted++;
                }
            }

            return inserted;
        }

        /// <summary>
        /// Applies the settings to the lines of <paramref name="targetSourceId"/> with the same value
        /// ids; returns the number of changed lines.
        /// </summary>
        public int ApplyTrendLineConfigurations(int tabId, IEnumerable<TrendLineConfiguration> configurations, string targetSourceId, bool fullApply = false)
        {
            var collection = Lines(tabId);
            // Targets are the lines of the target source keyed by ValueId. Each incoming
            // configuration with a matching value id is applied and counted, and the others are
            // ignored.
            var targets = collection.Find(x => x.SourceId == targetSourceId).ToDictionary(x => x.ValueId);
            int changed = 0;
            foreach (var configuration in configurations)
            {
                if (targets.TryGetValue(configuration.ValueId, out var target))
                {
                    target.Apply(configuration, true, fullApply);
                    collection.Update(target);
                    changed++;
                }
            }

            return changed;
        }

        public int DeleteConfigurationsForSource(string sourceId)
        {
            // Only tabs that have a tab info are visited; the result is the sum of the lines
            // deleted across them.
            return Tabs.FindAll().Sum(tab => Lines(tab.TabId).DeleteMany(x => x.SourceId == sourceId));
        }

        public void Checkpoint() => _Database.Checkpoint();

        public void Dispose() => _Database.Dispose();
    }
}
