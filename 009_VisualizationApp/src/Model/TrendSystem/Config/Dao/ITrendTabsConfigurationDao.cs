/*
 * Persistence contract for trend tabs: tab infos keyed by int id, access timestamps per source,
 * and trend line configurations per tab and source. The BSON field names for stored documents are
 * defined alongside. It is IDisposable, so its owner must dispose it to release the store.
 */
using System;
using System.Collections.Generic;
using Visualization.App.Model.Plugins.OpcServer;
using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.Model.TrendSystem.Source;
using Common;

namespace Visualization.App.Model.TrendSystem.Config.Dao
{
    internal interface ITrendTabsConfigurationDao : IDisposable
    {
        IEnumerable<TrendTabInfo> GetTabInfos();
        TrendTabInfo GetTabInfo(int tabId);
        bool UpsertTabInfo(TrendTabInfo info);
        bool DropTab(int tabId);

        IEnumerable<AccessInfo> GetAccessInfos();
        /// <summary>
        /// One timestamp is written for all given source ids.
        /// </summary>
        void UpsertAccessInfos(IEnumerable<string> sourceIds, DateTime timestamp);
        bool DeleteAccessInfo(AccessInfo info);

        IEnumerable<TrendLineConfiguration> GetTrendLineConfigurations(int tabId);
        /// <summary>
        /// onlySelected defaults to false in both filtered overloads.
        /// </summary>
        IEnumerable<TrendLineConfiguration> GetTrendLineConfigurations(int tabId, string sourceId, bool onlySelected = false);
        IEnumerable<TrendLineConfiguration> GetTrendLineConfigurations(int tabId, IEnumerable<string> sourceIds, bool onlySelected = false);
        int UpsertTrendLineConfigurations(int tabId, IEnumerable<TrendLineConfiguration> lineConfigurations);
        int ApplyTrendLineConfigurations(int tabId, IEnumerable<TrendLineConfiguration> configurations, string targetSourceId, bool fullApply = false);

        int DeleteConfigurationsForSource(string sourceId);

        void Checkpoint();
    }

    /// <summary>
    /// Short field names of stored trend line and tab documents; renaming one means documents
    /// stored under the old name no longer match it.
    /// </summary>
    internal static class TrendTabConfigBsonDefs
    {
        internal const string TREND_LINE_VALUE_ID = "val_id";
        internal const string TREND_LINE_SOURCE_ID = "src_id";

        internal const string TREND_LINE_SORTING_INDEX = "idx";
        internal const string TREND_LINE_IS_ENABLED = "enabled";
        internal const string TREND_LINE_IS_SELECTED = "selected";
        
        internal const string TREND_LINE_OFFSET = "offset";
        internal const string TREND_LINE_VALUE_AT_0 = "val_0";
        internal const string TREND_LINE_VALUE_AT_100 = "val_100";
        internal const string TREND_LINE_THICKNESS = "thickness";
        internal const string TREND_LINE_COLOR = "color";
        internal const string TREND_LINE_IS_AXIS_VISIBLE = "axis";
        
        internal const string TREND_TAB_NAME = "name";
        internal const string TREND_TAB_CATEGORY = "category";
        internal const string TREND_TAB_IS_MULTI_SOURCE_ENABLED = "multi_source";
        /// <summary>
        /// y_low and y_high are tab fields under the TREND_TAB prefix, not line fields, despite
        /// sitting after the line axis key.
        /// </summary>
        internal const string TREND_TAB_IS_Y_AXIS_LOW = "y_low";
        internal const string TREND_TAB_IS_Y_AXIS_HIGH = "y_high";
    }
}
