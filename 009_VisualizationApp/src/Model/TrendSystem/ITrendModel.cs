/*
 * Contract of the trend model. It extends the multi-source model and the available-values proxy,
 * raises an event when a source's available values change, and maps between the id of a connected
 * source and its constant id. Configuration models and trend line lists are looked up by the
 * constant id, while handles and closing take the plain source id. Import and export run as tasks
 * and report progress through the handler passed in.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Client;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.Model.TrendSystem.IO.Export;
using Visualization.App.Model.TrendSystem.Source;

namespace Visualization.App.Model.TrendSystem
{
    internal interface ITrendModel : IAbstractMultiSourceModel, IGetAvailableValuesProxy
    {
        /// <summary>
        /// The time span a live trend shows at least.
        /// </summary>
        static readonly TimeSpan DEFAULT_VISIBLE_RANGE_LIVE = TimeSpan.FromMinutes(10);

        event EventHandler<AvailableValuesChangedEventArgs> OnAvailableValuesChanged;

        TimeSpan RequestInterval { get; set; }

        TrendSystemHandle CreateHandle(string sourceId);

        TrendTabsConfigurationModel GetConfigurationModel(string constantSourceId);

        string GetConstantSourceId(string sourceId);

        string GetSourceIdFromConstantId(string constantSourceId);

        IReadOnlyList<string> GetAllConstantSourceIds();

        IReadOnlyList<ITrendLine> GetTrendLines(string constantSourceId, TrendLineFilter mode);

        Task OnControllerConfigurationChangedAsync(ConfigurationChangedEventArgs e);

        /// <summary>
        /// Only import takes a cancellation token. The returned tuple pairs the import result with
        /// the source the import produced.
        /// </summary>
        Task<(ImportResult Result, IImportedDataSource ImportedSource)> ImportTrendAsync(string filePath, EventHandler<ProgressChangedEventArgs> progressEventHandler, CancellationToken cancellationToken);

        Task<ExportResult> ExportTrendAsync(ExportSettings settings, TrendTabsConfigurationModel configurationModel, EventHandler<ProgressChangedEventArgs> progressEventHandler);

        bool CloseDataSource(string sourceId);
    }
}
