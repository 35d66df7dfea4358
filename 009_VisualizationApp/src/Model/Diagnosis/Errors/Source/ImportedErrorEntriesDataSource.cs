/*
 * Serves a fixed list of error entries taken from an import as a data source, exposing its import
 * info both as the general and as the imported source info.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Common.Data;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Info;

namespace Visualization.App.Model.Diagnosis.Errors.Source
{
    internal class ImportedErrorEntriesDataSource : IErrorEntriesDataSource, IImportedDataSource
    {
        private readonly IReadOnlyList<ErrorEntry> _Entries;

        public ImportedErrorEntriesDataSource(ImportedDataSourceInfo dataSourceInfo, List<ErrorEntry> entries)
        {
            DataSourceInfo = dataSourceInfo ?? throw new ArgumentNullException(nameof(dataSourceInfo));
            _Entries = entries;
            DataSourceCategory = Common.DataSources.Info.ImportedDataSourceInfo.Category.ErrorLog;
        }

        #region IDataSource

        AbstractDataSourceInfo IDataSource.DataSourceInfo => DataSourceInfo;

        public Common.DataSources.Info.ImportedDataSourceInfo.Category DataSourceCategory { get; }

        #endregion

        #region IErrorEntriesDataSource

        /// <summary>
        /// The interface requires this event, but this class never raises it, so imported data
        /// pushes no new entries.
        /// </summary>
        public event EventHandler<ErrorEntryEventArgs> OnNewErrorEntryReceived;

        /// <summary>
        /// Every call returns the list held since construction as an already completed task,
        /// ignores the token and never refetches.
        /// </summary>
        public Task<IReadOnlyList<ErrorEntry>> GetErrorLogEntriesAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(_Entries);
        }
        #endregion

        public ImportedDataSourceInfo DataSourceInfo { get; }
    }
}
