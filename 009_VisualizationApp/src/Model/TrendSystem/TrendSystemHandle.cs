/*
 * Bundles one trend view instance's primary source id, instance index, tab configuration model and
 * loader service, and disposes the model and the loader together.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using Visualization.App.Model.TrendSystem.Config;
using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.Model.TrendSystem.Service;

namespace Visualization.App.Model.TrendSystem
{
    internal class TrendSystemHandle : IDisposable
    {
        /// <summary>
        /// Raised first in Dispose, before the configuration model and loader are disposed, so
        /// handlers can still reach them.
        /// </summary>
        public event Action<TrendSystemHandle> OnDisposing;

        public string PrimarySourceId { get; }

        public int InstanceIndex { get; }

        public TrendTabsConfigurationModel ConfigurationModel { get; }

        public ITrendDataLoaderService LoaderService { get; }

        /// <summary>
        /// Defaults to one second and can be reassigned at any time.
        /// </summary>
        public TimeSpan RefreshInterval { get; set; } = TimeSpan.FromSeconds(1.0);

        [SuppressMessage("ReSharper", "AssignNullToNotNullAttribute")]
        public TrendSystemHandle(string primarySourceId, TrendTabsConfigurationModel configurationModel, ITrendDataLoaderService loaderService, int instanceIndex)
        {
            ConfigurationModel = configurationModel;
            PrimarySourceId = primarySourceId;
            LoaderService = loaderService;
            InstanceIndex = instanceIndex;
        }

        public void Dispose()
        {
            OnDisposing?.Invoke(this);

            ConfigurationModel?.Dispose();
            LoaderService?.Dispose();
        }
    }
}
