/*
 * Event arguments raised by the trend tabs model after it changes its stored tabs or lines. Each
 * carries the primary source id of the model that raised it. Tab-level events carry the tab info
 * or its id and name, and line-level events carry the tab id with new and old line configurations.
 */
using System;
using System.Collections.Generic;
using Visualization.App.Model.TrendSystem.Config.Tabs;

namespace Visualization.App.Model.TrendSystem.Config.Events
{
    internal abstract class TrendConfigurationEventArgs : EventArgs
    {
        protected TrendConfigurationEventArgs(string primarySourceId) => PrimarySourceId = primarySourceId;

        public string PrimarySourceId { get; }
    }

    /// <summary>
    /// Used for added, duplicated, imported and removed tabs alike; on removal TabInfo holds the
    /// info read before the tab was dropped.
    /// </summary>
    internal class TrendConfigurationTabCollectionChangedEventArgs : TrendConfigurationEventArgs
    {
        public TrendConfigurationTabCollectionChangedEventArgs(string primarySourceId, TrendTabInfo tabInfo, bool isAdded) : base(primarySourceId)
        {
            TabInfo = tabInfo;
            IsAdded = isAdded;
        }

        public TrendTabInfo TabInfo { get; }

        /// <summary>True for an added tab, false for a removed one.</summary>
        public bool IsAdded { get; }
    }

    /// <summary>
    /// Raised after the multi-source flag flips; Configuration is the tab info holding the new flag
    /// value.
    /// </summary>
    internal class TrendConfigurationTabChangedEventArgs : TrendConfigurationEventArgs
    {
        public TrendConfigurationTabChangedEventArgs(string primarySourceId, TrendTabInfo configuration) : base(primarySourceId) => Configuration = configuration;

        public TrendTabInfo Configuration { get; }
    }

    /// <summary>
    /// Carries only the id and the new name, not the updated tab info.
    /// </summary>
    internal class TrendConfigurationTabRenamedEventArgs : TrendConfigurationEventArgs
    {
        public TrendConfigurationTabRenamedEventArgs(string primarySourceId, int tabId, string tabName) : base(primarySourceId)
        {
            TabId = tabId;
            TabName = tabName;
        }

        public int TabId { get; }

        public string TabName { get; }
    }

    internal class TrendLineConfigurationChangedEventArgs : TrendConfigurationEventArgs
    {
        public TrendLineConfigurationChangedEventArgs(string primarySourceId, int tabId, TrendLineConfiguration configuration, TrendLineConfiguration oldConfiguration) : base(primarySourceId)
        {
            TabId = tabId;
            Configuration = configuration;
            OldConfiguration = oldConfiguration;
        }

        public int TabId { get; }

        public TrendLineConfiguration Configuration { get; }

        /// <summary>Null for a line that had no configuration before.</summary>
        public TrendLineConfiguration OldConfiguration { get; }
    }

    /// <summary>
    /// Each pair holds a line as it was and its changed copy, so handlers can compare them without
    /// reading the store.
    /// </summary>
    internal class TrendLineConfigurationRangeChangedEventArgs : TrendConfigurationEventArgs
    {
        public TrendLineConfigurationRangeChangedEventArgs(string primarySourceId, int tabId, IReadOnlyCollection<(TrendLineConfiguration OldConfiguration, TrendLineConfiguration NewConfiguration)> changes) : base(primarySourceId)
        {
            TabId = tabId;
            Changes = changes;
        }

        public int TabId { get; }

        public IReadOnlyCollection<(TrendLineConfiguration OldConfiguration, TrendLineConfiguration NewConfiguration)> Changes { get; }
    }
}
