/*
 * One live source behind a schema: cache key, controller type, available values, the schema itself
 * loaded and saved to file, and per-page working copies held with an owner id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Communication.Common.Caching;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.SystemSchema.PageData;
using Common;

namespace Visualization.App.Model.SystemSchema.Source
{
    internal interface ISystemSchemaSource : ILiveDataSource
    {
        event Action OnAvailableValuesChanged;

        ConnectionCacheKey CacheKey { get; }
        BoilerControllerType ControllerType { get; }

        Task<IReadOnlyDictionary<ConnectionAndValueKey, AvailableValueInfo>> GetAvailableValuesAsync();
        
        /// <summary>
        /// Stores a working copy per page id with its owner Guid; TryGetWorkingCopy returns both,
        /// and DiscardWorkingCopy drops them.
        /// </summary>
        void SaveWorkingCopy(string pageId, Guid ownerId, ISchemaPage workingCopy);

        bool TryGetWorkingCopy(string pageId, out Guid ownerId, out ISchemaPage workingCopy);

        void DiscardWorkingCopy(string pageId);

        Task LoadSchemaAsync();

        ISystemSchema GetSchema();

        Task SaveSchemaToFileAsync();
    }
}
