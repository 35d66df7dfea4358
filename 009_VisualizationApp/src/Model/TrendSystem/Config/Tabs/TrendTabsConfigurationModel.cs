/*
 * Keeps the tabs of one trend view and the line settings inside each tab, backed by a DAO that is
 * file based for live sources and in memory for imported ones. Every public method does its DAO
 * work under one lock and, where it raises an event, does so only after the lock is released. Tabs
 * are filled by AddLines, which creates a configuration for each recorded trend line of a source
 * that matches the tab's category and is not there yet. Repeated calls therefore only add what is
 * new. The default tabs are one per category other than user defined.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Communication.Common.Caching;
using Communication.Common.Values;
using log4net;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.TrendSystem.Config.Dao;
using Visualization.App.Model.TrendSystem.Config.Events;
using Visualization.App.Model.TrendSystem.Config.Util;
using Visualization.App.Model.TrendSystem.Source;

namespace Visualization.App.Model.TrendSystem.Config.Tabs
{
    /// <summary>
    /// The tabs of one trend view and the line settings in each tab. A live source keeps them in
    /// a database beside its controller cache, an imported one in memory. Every change raises the
    /// matching event for the views.
    /// </summary>
    internal sealed class TrendTabsConfigurationModel : IDisposable
    {
        /// <summary>
        /// Formatted with the config index, so index 2 gives "trend_tabs_2.db" inside the cache
        /// directory of the connection.
        /// </summary>
        private const string DATABASE_FILE_NAME = "trend_tabs_{0}.db";

        /// <summary>
        /// Picked in AddLines by sorting index modulo the length, so the eleventh line of a source
        /// in a tab (index 10) takes the first color again.
        /// </summary>
        private static readonly string[] DEFAULT_COLORS =
        {
            "#FF1F77B4", "#FFFF7F0E", "#FF2CA02C", "#FFD62728", "#FF9467BD",
            "#FF8C564B", "#FFE377C2", "#FF7F7F7F", "#FFBCBD22", "#FF17BECF"
        };

        private readonly ILog _Logger = Logging.Logger.Default();
        private readonly ITrendTabsConfigurationDao _Dao;
        private readonly IGetAvailableValuesProxy _ValuesProxy;
        /// <summary>
        /// Guards every DAO call; events are invoked after it is released, so handlers run without
        /// the lock held.
        /// </summary>
        private readonly object _Lock = new object();

        public TrendTabsConfigurationModel(string primarySourceId, ConnectionCacheKey cacheKey, int configIndex, IGetAvailableValuesProxy valuesProxy, HorizontalRangeConfig horizontalRangeConfig)
            : this(primarySourceId, new TrendTabsConfigurationDao(GetDatabasePath(cacheKey, configIndex)), valuesProxy, horizontalRangeConfig)
        {
            lock (_Lock)
            {
                // Default tabs are created only for an empty database, so tabs already stored in
                // the file are left as they are.
                if (!_Dao.GetTabInfos().Any())
                {
                    CreateDefaultTabs();
                }
            }
        }

        private TrendTabsConfigurationModel(string primarySourceId, ITrendTabsConfigurationDao dao, IGetAvailableValuesProxy valuesProxy, HorizontalRangeConfig horizontalRangeConfig)
        {
            // A null primary source id throws. This constructor creates no tabs, which each caller
            // does itself.
            PrimarySourceId = primarySourceId ?? throw new ArgumentNullException(nameof(primarySourceId));
            _Dao = dao;
            _ValuesProxy = valuesProxy;
            HorizontalRangeConfig = horizontalRangeConfig;
        }

        /// <summary>
        /// An imported recording starts with the tab it carries, or with the default tabs.
        /// </summary>
        public static TrendTabsConfigurationModel CreateConfigurationModelForImportedSource(string primarySourceId, string trendName, TrendTabConfiguration embeddedConfiguration,
            IGetAvailableValuesProxy valuesProxy, HorizontalRangeConfig horizontalRangeConfig)
        {
            var model = new TrendTabsConfigurationModel(primarySourceId, new TrendTabsConfigurationDao(), valuesProxy, horizontalRangeConfig);
            lock (model._Lock)
            {
                if (embeddedConfiguration != null)
                {
                    // A blank embedded tab name falls back to the trend name.
                    var tab = new TrendTabInfo
                    {
                        TabName = string.IsNullOrWhiteSpace(embeddedConfiguration.TabName) ? trendName : embeddedConfiguration.TabName,
                        Category = TrendTabInfo.TabCategory.UserDefined,
                        IsMultiSourceEnabled = embeddedConfiguration.IsMultiSourceEnabled,
                        YAxisLow = embeddedConfiguration.YAxisLow,
                        YAxisHigh = embeddedConfiguration.YAxisHigh
                    };
                    // The tab is stored before lines are added, because its lines live in a
                    // collection named after its TabId.
                    model._Dao.UpsertTabInfo(tab);
                    model.AddLinesForSource(tab, primarySourceId);
                    // Lines are first created with default colors for every recorded line of the
                    // source, and then the embedded settings are applied by value id. Embedded
                    // settings for value ids the source does not record are dropped.
                    model._Dao.ApplyTrendLineConfigurations(tab.TabId, embeddedConfiguration.LineConfigurations, primarySourceId);
                }

                // The default tabs are added whether or not an embedded tab exists.
                model.CreateDefaultTabs();
            }

            return model;
        }

        public event EventHandler<TrendConfigurationTabCollectionChangedEventArgs> OnTrendTabsChanged;
        public event EventHandler<TrendConfigurationTabRenamedEventArgs> OnTrendTabRenamed;
        public event EventHandler<TrendConfigurationTabChangedEventArgs> OnMultiSourceFlagToggled;
        public event EventHandler<TrendLineConfigurationChangedEventArgs> OnTrendLineConfigurationChanged;
        public event EventHandler<TrendLineConfigurationRangeChangedEventArgs> OnTrendLineConfigurationRangeChanged;

        public string PrimarySourceId { get; }

        public HorizontalRangeConfig HorizontalRangeConfig { get; }

        /// <summary>
        /// Not read or changed under the lock; AddNewTab sets it only when asked to select the new
        /// tab.
        /// </summary>
        public int? SelectedTabId { get; set; }

        public IEnumerable<TrendTabInfo> GetTabInfos()
        {
            lock (_Lock)
            {
                return _Dao.GetTabInfos().ToList();
            }
        }

        public TrendTabInfo GetTabInfo(int tabId)
        {
            lock (_Lock)
            {
                return _Dao.GetTabInfo(tabId);
            }
        }

        /// <summary>
        /// The line settings of a tab for the given sources.
        /// </summary>
        public IEnumerable<TrendLineConfiguration> GetLineConfigurations(int tabId, IEnumerable<string> sourceIds, bool onlySelected = false)
        {
            lock (_Lock)
            {
                return _Dao.GetTrendLineConfigurations(tabId, sourceIds, onlySelected).ToList();
            }
        }

        public TrendTabInfo AddNewTab(string tabName, TrendTabInfo.TabCategory category, bool doSelectTab)
        {
            TrendTabInfo tab;
            lock (_Lock)
            {
                tab = new TrendTabInfo { TabName = tabName, Category = category };
                _Dao.UpsertTabInfo(tab);
                // Only the primary source's lines are added. A user defined tab matches every
                // category, so it gets all recorded lines, while a category tab gets only the
                // lines of that category.
                AddLinesForSource(tab, PrimarySourceId);
            }

            if (doSelectTab)
            {
                // Set before the event so that handlers already see the new tab as selected.
                SelectedTabId = tab.TabId;
            }

            OnTrendTabsChanged?.Invoke(this, new TrendConfigurationTabCollectionChangedEventArgs(PrimarySourceId, tab, true));
            return tab;
        }

        public bool RemoveTab(int tabId)
        {
            TrendTabInfo tab;
            lock (_Lock)
            {
                tab = _Dao.GetTabInfo(tabId);
                // No event is raised when the tab is unknown or the delete reports false.
                if (tab == null || !_Dao.DropTab(tabId))
                {
                    return false;
                }
            }

            OnTrendTabsChanged?.Invoke(this, new TrendConfigurationTabCollectionChangedEventArgs(PrimarySourceId, tab, false));
            return true;
        }

        public bool RenameTab(int tabId, string tabName)
        {
            lock (_Lock)
            {
                var tab = _Dao.GetTabInfo(tabId);
                if (tab == null)
                {
                    return false;
                }

                tab.TabName = tabName;
                _Dao.UpsertTabInfo(tab);
            }

            OnTrendTabRenamed?.Invoke(this, new TrendConfigurationTabRenamedEventArgs(PrimarySourceId, tabId, tabName));
            return true;
        }

        /// <summary>
        /// The copy is a user defined tab with the same lines and settings.
        /// </summary>
        public bool DuplicateTab(int tabId)
        {
            TrendTabInfo copy;
            lock (_Lock)
            {
                var tab = _Dao.GetTabInfo(tabId);
                if (tab == null)
                {
                    return false;
                }

                // The copy keeps the name and axis range but is always user defined, whatever the
                // category of the tab it copies.
                copy = new TrendTabInfo
                {
                    TabName = tab.TabName, Category = TrendTabInfo.TabCategory.UserDefined, IsMultiSourceEnabled = tab.IsMultiSourceEnabled,
                    YAxisLow = tab.YAxisLow, YAxisHigh = tab.YAxisHigh
                };
                _Dao.UpsertTabInfo(copy);
                // The new tab's collection is empty, so every copied line takes the insert path,
                // and the lines of the copied tab stay untouched.
                _Dao.UpsertTrendLineConfigurations(copy.TabId, _Dao.GetTrendLineConfigurations(tabId));
            }

            OnTrendTabsChanged?.Invoke(this, new TrendConfigurationTabCollectionChangedEventArgs(PrimarySourceId, copy, true));
            return true;
        }

        public void ToggleEnableMultiSourceFlag(int tabId)
        {
            TrendTabInfo tab;
            lock (_Lock)
            {
                tab = _Dao.GetTabInfo(tabId);
                if (tab == null)
                {
                    return;
                }

                tab.IsMultiSourceEnabled = !tab.IsMultiSourceEnabled;
                _Dao.UpsertTabInfo(tab);
                // Turning the flag on adds lines for the other sources, and turning it off leaves
                // those lines stored. AddLines skips value ids a source already has, so turning
                // the flag on again adds nothing twice.
                if (tab.IsMultiSourceEnabled)
                {
                    // Only sources of the connected boiler type are asked for, and the primary
                    // source is excluded because every tab already gets its lines.
                    foreach (var sourceId in _ValuesProxy.GetAvailableSourceIds(global::Common.DataSourceType.ConnectedBoiler).Where(x => x != PrimarySourceId))
                    {
                        AddLinesForSource(tab, sourceId);
                    }
                }
            }

            OnMultiSourceFlagToggled?.Invoke(this, new TrendConfigurationTabChangedEventArgs(PrimarySourceId, tab));
        }

        public void SetVerticalRange(int tabId, double yAxisLow, double yAxisHigh)
        {
            lock (_Lock)
            {
                // No event is raised for a range change.
                var tab = _Dao.GetTabInfo(tabId);
                if (tab == null)
                {
                    return;
                }

                tab.YAxisLow = yAxisLow;
                tab.YAxisHigh = yAxisHigh;
                _Dao.UpsertTabInfo(tab);
            }
        }

        public void UpdateTrendLineConfiguration(int tabId, TrendLineConfiguration originalConfiguration, TrendLineConfiguration changedConfiguration)
        {
            lock (_Lock)
            {
                // Matched by CombinedId, so the stored line with the same source and value id is
                // replaced; the original configuration reaches only the event, as the old value.
                _Dao.UpsertTrendLineConfigurations(tabId, new[] { changedConfiguration });
            }

            OnTrendLineConfigurationChanged?.Invoke(this, new TrendLineConfigurationChangedEventArgs(PrimarySourceId, tabId, changedConfiguration, originalConfiguration));
        }

        /// <summary>
        /// Selects (or deselects) the given lines of a tab in one step.
        /// </summary>
        public void UpdateIsSelectedRange(int tabId, IEnumerable<TrendLineConfiguration> configurations, bool isSelected)
        {
            var changes = new List<(TrendLineConfiguration, TrendLineConfiguration)>();
            lock (_Lock)
            {
                foreach (var configuration in configurations)
                {
                    // Clones are changed and stored, so the passed configurations keep their old
                    // state as the event's old values. An empty input still raises the event, with
                    // no changes.
                    var changed = configuration.Clone();
                    changed.IsSelected = isSelected;
                    changes.Add((configuration, changed));
                }

                _Dao.UpsertTrendLineConfigurations(tabId, changes.Select(x => x.Item2));
            }

            OnTrendLineConfigurationRangeChanged?.Invoke(this, new TrendLineConfigurationRangeChangedEventArgs(PrimarySourceId, tabId, changes));
        }

        /// <summary>
        /// Drops all tabs and creates the default tabs again.
        /// </summary>
        public bool RestoreDefaultTabConfigurations()
        {
            List<TrendTabInfo> removed;
            lock (_Lock)
            {
                // Removal and re-creation take the lock separately, and the removal events are
                // raised between them, so handlers see every old tab removed before any default
                // tab is added.
                removed = _Dao.GetTabInfos().ToList();
                foreach (var tab in removed)
                {
                    _Dao.DropTab(tab.TabId);
                }
            }

            foreach (var tab in removed)
            {
                OnTrendTabsChanged?.Invoke(this, new TrendConfigurationTabCollectionChangedEventArgs(PrimarySourceId, tab, false));
            }

            List<TrendTabInfo> added;
            lock (_Lock)
            {
                added = CreateDefaultTabs();
            }

            foreach (var tab in added)
            {
                OnTrendTabsChanged?.Invoke(this, new TrendConfigurationTabCollectionChangedEventArgs(PrimarySourceId, tab, true));
            }

            // True when at least one default tab was created, which depends only on the category
            // enum having values other than user defined.
            return added.Count != 0;
        }

        /// <summary>
        /// Adds the new trend lines of a source to the tabs that show that source.
        /// </summary>
        public void UpdateConfigurationWithAvailableValues(string constantSourceId, IReadOnlyList<ITrendLine> availableTrendLines)
        {
            lock (_Lock)
            {
                // A change for the primary source reaches every tab, while a change for another
                // source reaches only tabs with multi-source enabled.
                foreach (var tab in _Dao.GetTabInfos().Where(x => constantSourceId == PrimarySourceId || x.IsMultiSourceEnabled))
                {
                    AddLines(tab, constantSourceId, availableTrendLines);
                }
            }
        }

        public async Task<ExportResult> WriteConfigurationToXmlAsync(int tabId, string filePath, string primarySourceId, bool doAddComments)
        {
            TrendTabConfiguration configuration;
            lock (_Lock)
            {
                var tab = _Dao.GetTabInfo(tabId);
                if (tab == null)
                {
                    // An unknown tab is reported as nothing to export, and no file is created.
                    return ExportResult.FromError(ExportResultCode.NothingToExport, null);
                }

                // The tab and its lines are copied under the lock, so the file is written after
                // the lock is released.
                configuration = new TrendTabConfiguration(tab) { LineConfigurations = _Dao.GetTrendLineConfigurations(tabId).ToList() };
            }

            try
            {
                var document = TrendConfigurationUtil.GetXDocument(configuration, primarySourceId, doAddComments);
                // FileMode.Create replaces a file already at the path.
                await using var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write);
                await document.SaveAsync(stream, SaveOptions.None, default).ConfigureAwait(false);
                return ExportResult.FromSuccess();
            }
            catch (Exception e)
            {
                _Logger.Error("Failed to write the trend configuration.", e);
                return ExportResult.FromException(e);
            }
        }

        /// <summary>
        /// Reads a tab from a file written by <see cref="WriteConfigurationToXmlAsync"/> and adds it
        /// as a user defined tab, its line settings applied to the primary source.
        /// </summary>
        public async Task<(ImportResult Result, TrendTabInfo TabInfo)> LoadFromXmlAsync(string filePath)
        {
            TrendTabConfiguration configuration;
            try
            {
                await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                var document = await XDocument.LoadAsync(stream, LoadOptions.None, default).ConfigureAwait(false);
                configuration = TrendConfigurationUtil.FromXDocument(document, out _);
            }
            catch (Exception e)
            {
                _Logger.Error("Failed to read the trend configuration.", e);
                // On a read or parse failure the error is logged and returned, and no tab is
                // created.
                return (ImportResult.FromException(e), null);
            }

            TrendTabInfo tab;
            lock (_Lock)
            {
                tab = new TrendTabInfo
                {
                    TabName = configuration.TabName, Category = TrendTabInfo.TabCategory.UserDefined, IsMultiSourceEnabled = configuration.IsMultiSourceEnabled,
                    YAxisLow = configuration.YAxisLow, YAxisHigh = configuration.YAxisHigh
                };
                _Dao.UpsertTabInfo(tab);
                // As for an imported source, the tab first gets default lines for the primary
                // source, and the file's settings are then applied to the lines with matching
                // value ids.
                AddLinesForSource(tab, PrimarySourceId);
                _Dao.ApplyTrendLineConfigurations(tab.TabId, configuration.LineConfigurations, PrimarySourceId);
            }

            OnTrendTabsChanged?.Invoke(this, new TrendConfigurationTabCollectionChangedEventArgs(PrimarySourceId, tab, true));
            return (ImportResult.FromSuccessNoDataSource(), tab);
        }

        public void Dispose()
        {
            lock (_Lock)
            {
                // Taken under the lock so the database is not closed while another call is using
                // it.
                _Dao.Dispose();
            }
        }

        private static string GetDatabasePath(ConnectionCacheKey cacheKey, int configIndex)
        {
            // The directory must exist before LiteDB opens a file in it.
            CacheDirectoryUtil.EnsureCacheDirectory(cacheKey);
            return Path.Combine(CacheDirectoryUtil.GetCacheDirectory(cacheKey), string.Format(DATABASE_FILE_NAME, configIndex));
        }

        /// <summary>
        /// One tab for each category with the recorded lines of that category.
        /// </summary>
        private List<TrendTabInfo> CreateDefaultTabs()
        {
            var tabs = new List<TrendTabInfo>();
            // Walks every category value except user defined, so the number of default tabs
            // follows the enum.
            foreach (TrendTabInfo.TabCategory category in Enum.GetValues(typeof(TrendTabInfo.TabCategory)))
            {
                if (category == TrendTabInfo.TabCategory.UserDefined)
                {
                    continue;
                }

                var tab = new TrendTabInfo { TabName = TrendConfigurationUtil.GetDefaultTabName(category), Category = category };
                _Dao.UpsertTabInfo(tab);
                AddLinesForSource(tab, PrimarySourceId);
                tabs.Add(tab);
            }

            return tabs;
        }

        private void AddLinesForSource(TrendTabInfo tab, string sourceId)
        {
            // A missing proxy, or a null result from it, gives an empty list, so the tab is stored
            // without lines.
            AddLines(tab, sourceId, _ValuesProxy?.GetTrendlinesForSource(sourceId, TrendLineFilter.Recording) ?? Array.Empty<ITrendLine>());
        }

        /// <summary>
        /// Adds a configuration for each line of the tab's category that the tab does not hold yet.
        /// </summary>
        private void AddLines(TrendTabInfo tab, string sourceId, IReadOnlyList<ITrendLine> trendLines)
        {
            // Only this source's lines count as known, so the same value id may appear once per
            // source in a multi-source tab.
            var known = new HashSet<string>(_Dao.GetTrendLineConfigurations(tab.TabId, sourceId).Select(x => x.ValueId));
            // New lines continue after the existing ones. With 3 known and 2 new, they get sorting
            // indexes 3 and 4 and the colors at palette positions 3 and 4. ToList runs the Select
            // once, so the index goes up exactly once per new line.
            int index = known.Count;
            var newLines = trendLines
                .Where(x => !known.Contains(x.ValueId) && IsInCategory(x, tab.Category))
                .Select(x => new TrendLineConfiguration(x.ValueId, sourceId, DEFAULT_COLORS[index % DEFAULT_COLORS.Length]) { SortingIndex = index++ })
                .ToList();
            // Nothing is written when every matching line is already known.
            if (newLines.Count != 0)
            {
                _Dao.UpsertTrendLineConfigurations(tab.TabId, newLines);
            }
        }

        private static bool IsInCategory(ITrendLine line, TrendTabInfo.TabCategory category)
        {
            // User defined tabs, and any category without a case here, accept every line.
            return category switch
            {
                TrendTabInfo.TabCategory.AnalogOutput => line.ValueCategory == ValueCategory.AnalogOutput,
                TrendTabInfo.TabCategory.DigitalInput => line.ValueCategory == ValueCategory.DigitalInput,
                TrendTabInfo.TabCategory.DigitalOutput => line.ValueCategory == ValueCategory.DigitalOutput,
                TrendTabInfo.TabCategory.CurrentValues => line.ValueCategory == ValueCategory.CurrentValue,
                _ => true
            };
        }
    }
}
