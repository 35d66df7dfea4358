using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Common.Data;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Checksum;
using Visualization.App.Model.Diagnosis.Errors.IO;
using Visualization.App.Model.Diagnosis.Errors.Source;
using Logger = Logging.Logger;

namespace Visualization.App.Model.Diagnosis.Errors
{
    /// <summary>
    /// Keeps one error entries data source per source ID, live or imported, and forwards new
    /// entries from live sources through OnErrorLogReceived. All access to _DataSources goes
    /// through _DataSourcesLock.
    /// </summary>
    internal sealed class ErrorLogsModel : AbstractMultiSourceModel, IErrorLogsModel
    {
        private readonly Dictionary<string, IErrorEntriesDataSource> _DataSources;
        private readonly ILog _Logger = Logger.Default();
        private readonly object _DataSourcesLock = new object();

        public ErrorLogsModel()
        {
            _DataSources = new Dictionary<string, IErrorEntriesDataSource>();

            // Any failure while wrapping the live sources is only logged, so the model may start
            // with some or none of them. Dictionary.Add throws on a duplicate source ID, which
            // also ends the loop.
            try
            {
                var infos = SimpleIoc.Default.GetInstance<IDataSourceManager>().GetLiveDataSourceInfos();
                var boilerConnectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();

                // Sources created here are subscribed to OnNewErrorEntryReceived, so their pushed
                // entries reach OnErrorLogReceived like those of sources added later through
                // OnSourceAddedInternalAsync.
                foreach (var liveDataSourceInfo in infos)
                {
                    var connection = boilerConnectionsManager.GetConnection(liveDataSourceInfo.SourceId);
                    var entriesSource = new LiveErrorEntriesDataSource(liveDataSourceInfo, connection);
                    
                    _DataSources.Add(entriesSource.DataSourceInfo.SourceId, entriesSource);
                    entriesSource.OnNewErrorEntryReceived += DataSourceOnErrorEntryReceived;
                }
            }
            catch (Exception ex)
            {
                _Logger.Error("Failed to correctly initialize the diagnosis model.", ex);
            }
        }

        #region AbstractMultiSourceModel
        
        protected override Task<bool> OnSourceAddedInternalAsync(AbstractDataSourceInfo sourceInfo)
        {
            // Only live sources are handled here; any other source type gets no entry in this
            // model and still reports true.
            if (sourceInfo.SourceType == DataSourceType.ConnectedBoiler)
            {
                var connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(sourceInfo.SourceId);

                if (connection == null)
                {
                    Logging.Logger.Default().Error("Could not fetch connection in source added callback (diagnosis model).");
                    return Task.FromResult(false);
                }

                // We're in connection mode here, so wrap this thing
                var liveSourceInfo = sourceInfo as LiveDataSourceInfo ?? new LiveDataSourceInfo(sourceInfo.SourceId, connection.ConnectionInfo.ConnectedTimestamp);
                var entriesSource = new LiveErrorEntriesDataSource(liveSourceInfo, connection);

                lock (_DataSourcesLock)
                {
                    // A second source with the same ID is refused and the new wrapper is disposed,
                    // so it drops its subscription on the connection and the existing source stays
                    // in place.
                    if (_DataSources.ContainsKey(entriesSource.DataSourceInfo.SourceId))
                    {
                        _Logger.Fatal("Duplicate source ID in diagnosis model!");
                        entriesSource.Dispose();
                        return Task.FromResult(false);
                    }

                    _DataSources[entriesSource.DataSourceInfo.SourceId] = entriesSource;
                }

                // Bind to "events"
                entriesSource.OnNewErrorEntryReceived += DataSourceOnErrorEntryReceived;
            }
            return Task.FromResult(true);
        }

        protected override Task<bool> OnSourceRemoveInternalAsync(AbstractDataSourceInfo sourceInfo)
        {
            lock (_DataSourcesLock)
            {
                // Unknown IDs are ignored and still report success, so removing twice is harmless.
                if (_DataSources.TryGetValue(sourceInfo.SourceId, out IErrorEntriesDataSource dataSource))
                {
                    // Unsubscribes before disposing, so no further entries from this source reach
                    // OnErrorLogReceived.
                    dataSource.OnNewErrorEntryReceived -= DataSourceOnErrorEntryReceived;
                    _DataSources.Remove(sourceInfo.SourceId);
                    (dataSource as IDisposable)?.Dispose();
                }
            }
            return Task.FromResult(true);
        }

        protected override Task<bool> OnSourceRemoveRequestedAsync(AbstractDataSourceInfo sourceInfo)
        {
            // We have nothing to do here... For the moment.
            return Task.FromResult(true);
        }
        
        #endregion

        /// <summary>
        /// Parses the CSV on a worker thread and registers the result as a new imported source.
        /// Parse errors come back as a failed ImportResult with a null model instead of an
        /// exception. The progress handler and token are not used.
        /// </summary>
        public async Task<(ImportResult importResult, IImportedDataSource model)> ImportErrorLogsAsync(string filePath, EventHandler<ProgressChangedEventArgs> progressEventHandler, CancellationToken cancellationToken)
        {
            _Logger.Info($"[ImportErrorLogsAsync] filePath='{filePath}'");
            (ImportResult importResult, ImportedErrorEntriesDataSource dataSource) res = await Task.Run(() =>
            {
                IErrorLogImporter importer = new ErrorLogCsvImporter();

                try
                {
                    // Makes the path absolute, so a relative path is resolved against the current
                    // working directory.
                    filePath = Path.GetFullPath(filePath);

                    (ImportResult importResult, IList<ErrorEntry> entries) = importer.Parse(filePath);

                    // Copies the parsed entries into a new list owned by the data source.
                    var entriesList = new List<ErrorEntry>();
                    entriesList.AddRange(entries);

                    var dataSource = new ImportedErrorEntriesDataSource(importResult.DataSourceInfo, entriesList);
                    lock (_DataSourcesLock)
                    {
                        // Add throws if the import info reuses an existing source ID; the catch
                        // below then turns that into a failed import.
                        _DataSources.Add(dataSource.DataSourceInfo.SourceId, dataSource);
                    }

                    // Success, return the model for the parsed import.
                    return (importResult, dataSource);
                }
                catch (Exception exception)
                {
                    // Not successful, so return an error import result and only set the model to null.
                    return (ImportResult.FromException(exception), null);
                }
                finally
                {
                    (importer as IDisposable)?.Dispose();
                }
            }).ConfigureAwait(true);

            return (res.importResult, res.dataSource);
        }
        
        public event EventHandler<ErrorEntryEventArgs> OnErrorLogReceived;
       
        public Task<IReadOnlyList<ErrorEntry>> FetchErrorLogEntriesAsync(AbstractDataSourceInfo sourceInfo, CancellationToken cancellationToken)
        {
            // A null info returns a null Task instead of a task, so awaiting the result throws.
            if (sourceInfo == null)
            {
                _Logger.Error("[ErrorLogsModel] You have to provide a valid data source info.");
                return null;
            }

            // Cancellation is checked before and after taking the lock, so a cancelled call throws
            // OperationCanceledException instead of returning an empty list.
            cancellationToken.ThrowIfCancellationRequested();
            
            // Fetch the data source
            IErrorEntriesDataSource dataSource;
            lock (_DataSourcesLock)
            {
                _DataSources.TryGetValue(sourceInfo.SourceId, out dataSource);
            }

            cancellationToken.ThrowIfCancellationRequested();

            if (dataSource == null)
            {
                // This case can happen due to model switching. User clicked refresh. On the meanwhile he switched to another boiler connection model and ...
                // ... the connection is still open, but the ErrorLogsModel has removed the old connection data source. Therefore continuing here will lead to NRE
                // ... because dataSource variable is now set to null.

                // So, to prevent this we can still just return an empty list here. It should lead to getting back to overview and is not a big problem.
                // NOTE: But still log this. It might mean there is real problem, but during development never seen in this case!

                Logger.Default().Error("Could not find data source to fetch error entries. Might be already closed?");
                return Task.FromResult((IReadOnlyList<ErrorEntry>)new List<ErrorEntry>());
            }

            // Live sources ask the boiler; imported sources return their stored list.
            return dataSource.GetErrorLogEntriesAsync(cancellationToken);
        }

        /// <summary>
        /// Writes the entries to a checksummed CSV file. Any exception is returned as a failed
        /// ExportResult instead of being thrown.
        /// </summary>
        public async Task<ExportResult> ExportErrorLogsAsync(string filePath, IReadOnlyList<ErrorEntry> errorEntries, FileHeader fileHeader, ChecksummingCsvExporter.ChecksumMode mode, EventHandler<ProgressChangedEventArgs> progressEventHandler)
        {
            var exporter = new ErrorLogCsvExporter();

            try
            {
                if (progressEventHandler != null)
                {
                    exporter.OnProgressChanged += progressEventHandler;
                }

                var settings = new ErrorLogCsvExporter.ExportSettings
                {
                    Path = filePath,
                    ChecksumMode = mode
                };

                return await exporter.ExportAsync(settings, errorEntries, fileHeader, true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return ExportResult.FromException(ex);
            }
            finally
            {
                // Detaches the caller's progress handler whether the export succeeded or failed.
                if (progressEventHandler != null)
                {
                    exporter.OnProgressChanged -= progressEventHandler;
                }
            }
        }

        private void DataSourceOnErrorEntryReceived(object sender, ErrorEntryEventArgs e)
        {
            // Drops events without an entry, so subscribers never get a null entry.
            if (e?.Entry == null)
            {
                _Logger.Error("Received an invalid error log entry event. The event args itself or the error object was null.");
                return;
            }

            OnErrorLogReceived?.Invoke(sender, e);
        }

        /// <summary>
        /// Closes a data source with a specified ID.
        /// </summary>
        /// <param name="sourceId">The ID of the source.</param>
        /// <returns>True, if the source was found and closed, else false.</returns>
        public bool CloseDataSource(string sourceId)
        {
            // Throws for null, empty or whitespace-only IDs alike, always as
            // ArgumentNullException.
            if (string.IsNullOrWhiteSpace(sourceId))
            {
                throw new ArgumentNullException(nameof(sourceId));
            }

            lock (_DataSourcesLock)
            {
                // Close data source...
                if (!_DataSources.TryGetValue(sourceId, out IErrorEntriesDataSource dataSource))
                {
                    _Logger.Error("Tried to close system configuration data source, that was not available anymore.");
                    return false;
                }

                (dataSource as IDisposable)?.Dispose();
                _DataSources.Remove(sourceId);
            }
            return true;
        }
    }
}
