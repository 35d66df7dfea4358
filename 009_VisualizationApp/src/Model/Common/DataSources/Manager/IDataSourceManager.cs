using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Communication;
using Communication.Common.Client;
using Communication.Connection;
using Visualization.App.Model.Common.DataSources.Events;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport;

namespace Visualization.App.Model.Common.DataSources.Manager
{
    /// <summary>
    /// Opens, imports, names and closes the application's data sources and tells the subscribed
    /// listeners about each change.
    /// </summary>
    internal interface IDataSourceManager
    {
        event EventHandler<DataSourceManagerEventArgs> OnDataSourceRenamed;

        void SubscribeToEvents(IDataSourceAsyncEventListener listener);

        void UnsubscribeFromEvents(IDataSourceAsyncEventListener listener);

        /// <summary>
        /// <paramref name="onConnectionOpened"/> runs once the connection is open and before the
        /// listeners hear of it.
        /// </summary>
        Task<ConnectResult> OpenConnectionAsync(ConnectArguments arguments, ILanguageFileHandler languageFileHandler, Func<IBoilerConnection, bool> onConnectionOpened,
            EventHandler<ConnectProgressEventArgs> progressEventHandler, CancellationToken cancellationToken);

        Task<ImportResult> ImportFileAsync(string filePath, EventHandler<ProgressChangedEventArgs> progressEventHandler, CancellationToken cancellationToken);

        /// <summary>
        /// Without <paramref name="doForce"/> the listeners may refuse the removal first.
        /// </summary>
        Task<CloseResult> CloseDataSourceAsync(string sourceId, bool doForce = false, bool doBlockingConnectionDisposal = false);

        IReadOnlyList<LiveDataSourceInfo> GetLiveDataSourceInfos();

        IReadOnlyList<ImportedDataSourceInfo> GetImportedDataSourceInfos();

        /// <summary>
        /// Null when no source with this id is open.
        /// </summary>
        DataSourceName GetSourceName(string sourceId);

        DataSourceName GetSourceName(AbstractDataSourceInfo sourceInfo);

        /// <summary>
        /// Sets the name the user chose; with <paramref name="isCustomName"/> false the default
        /// name applies again.
        /// </summary>
        void SetSourceName(AbstractDataSourceInfo sourceInfo, string name, bool isCustomName);
    }
}
