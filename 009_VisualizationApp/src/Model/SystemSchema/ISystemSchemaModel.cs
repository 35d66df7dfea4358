/*
 * Contract over all schema sources: maps connection ids to cache keys, hands out each source by
 * id, returns available values of all sources in one dictionary keyed by connection and value, and
 * receives controller configuration changes. OnOverallAvailableValuesChanged signals that combined
 * set changed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Communication.Common.Caching;
using Communication.Common.Client;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.SystemSchema.Source;

namespace Visualization.App.Model.SystemSchema
{
    internal interface ISystemSchemaModel : IAbstractMultiSourceModel
    {
        event Action OnOverallAvailableValuesChanged;

        bool TryGetCacheKeyForConnectionId(string connectionId, out ConnectionCacheKey key);

        ISystemSchemaSource GetSchemaSource(string sourceId);

        Task<IReadOnlyDictionary<ConnectionAndValueKey, AvailableValueInfo>> GetAvailableValuesForAllSourcesAsync();

        void OnControllerConfigurationChanged(ConfigurationChangedEventArgs e);
    }
}
