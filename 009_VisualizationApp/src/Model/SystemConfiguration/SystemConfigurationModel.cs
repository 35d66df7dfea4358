/*
 * Keeps one system configuration data source per source ID, live ones for connected boilers and
 * imported ones for loaded files, and routes configuration reads, file imports and exports to
 * them. All access to the source dictionary and the list of locked IDs goes through one lock
 * object, held only for a lookup or mutation and never across an awaited request. Live sources are
 * created for every connection known at construction and for each connected-boiler source added
 * later, while imported sources are registered when an import succeeds. Locking an ID refuses its
 * removal until it is unlocked or closed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using ProgressChangedEventArgs = Visualization.App.Model.Common.ImportExport.ProgressChangedEventArgs;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Communication.Common.Api.Requests.System;
using Communication.Common.Data.Configuration;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Logging;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.SystemConfiguration.IO.IBN;
using Visualization.App.Model.SystemConfiguration.IO.Shared;
using Visualization.App.Model.SystemConfiguration.Source;

namespace Visualization.App.Model.SystemConfiguration
{
    internal class SystemConfigurationModel : AbstractMultiSourceModel, ISystemConfigurationModel
    {
        /// <summary>
        /// Keyed by SourceId; Dictionary.Add throws on a duplicate key, so each ID can be
        /// registered only once until CloseDataSource removes it.
        /// </summary>
        private readonly Dictionary<string, ISystemConfigurationDataSource> _DataSources;

        /// <summary>
        /// IDs whose removal OnSourceRemoveRequestedAsync currently refuses; LockConnection keeps
        /// this list free of duplicates.
        /// </summary>
        private readonly List<string> _LockedDataSources;

        private readonly ILog _Logger = Logger.Default();

        /// <summary>
        /// Guards both _DataSources and _LockedDataSources.
        /// </summary>
        private readonly object _DataSourcesLock = new object();

        public SystemConfigurationModel()
        {
            _DataSources = new Dictionary<string, ISystemConfigurationDataSource>();
            _LockedDataSources = new List<string>();

            IBoilerConnectionsManager boilerConnectionManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            IReadOnlyDictionary<string, IBoilerConnection> availableConnections = boilerConnectionManager.AvailableConnections;
            // Only connections that are already available now are covered here; connected-boiler
            // sources added later get their live data source in OnSourceAddedInternalAsync.
            foreach ((string connectionId, IBoilerConnection connection) in availableConnections)
            {
                CreateLiveDataSource(new LiveDataSourceInfo(connectionId, connection.ConnectionInfo.ConnectedTimestamp));
            }
        }

        protected override Task<bool> OnSourceAddedInternalAsync(AbstractDataSourceInfo sourceInfo)
        {
            // Other source types are accepted without registering anything here; imported sources
            // enter _DataSources in ImportConfigurationAsync.
            if (sourceInfo.SourceType == DataSourceType.ConnectedBoiler)
            {
                return Task.FromResult(CreateLiveDataSource(sourceInfo));
            }

            return Task.FromResult(true);
        }

        protected override Task<bool> OnSourceRemoveInternalAsync(AbstractDataSourceInfo sourceInfo)
        {
            // A null info or a blank ID is ignored and still reported as success, so removal is
            // never blocked at this stage.
            string sourceId = sourceInfo?.SourceId;
            if (!string.IsNullOrWhiteSpace(sourceId))
            {
                CloseDataSource(sourceId);
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// Answers false, refusing the removal, while LockConnection has locked the ID.
        /// </summary>
        protected override Task<bool> OnSourceRemoveRequestedAsync(AbstractDataSourceInfo sourceInfo)
        {
            string sourceId = sourceInfo.SourceId;

            bool isLocked;
            lock (_DataSourcesLock)
            {
                isLocked = _LockedDataSources.Contains(sourceId);
            }

            return Task.FromResult(!isLocked);
        }

        public Task<ISystemConfiguration> GetSystemConfigurationAsync(string sourceId, CancellationToken cancellationToken)
        {
            // Blank IDs and unknown IDs both yield a completed task with a null result instead of
            // throwing. Only cancellation throws, and because the method is not async it throws
            // synchronously to the caller.
            if (string.IsNullOrWhiteSpace(sourceId))
            {
                _Logger.Error("[GetSystemConfigurationAsync] Source ID was null or empty.");
                return Task.FromResult<ISystemConfiguration>(null);
            }

            cancellationToken.ThrowIfCancellationRequested();
            bool hasDataSource;
            ISystemConfigurationDataSource source;
            // The lock covers only the lookup; the source's own request runs after the lock is
            // released, so a slow live request does not block other callers of the model.
            lock (_DataSourcesLock)
            {
                hasDataSource = _DataSources.TryGetValue(sourceId, out source);
            }

            cancellationToken.ThrowIfCancellationRequested();
            if (!hasDataSource)
            {
                _Logger.Error("[GetSystemConfigurationAsync] Data source was not available (anymore).");
                return Task.FromResult<ISystemConfiguration>(null);
            }

            return source.GetSystemConfigurationAsync(cancellationToken);
        }

        public async Task<(ImportResult importResult, IImportedDataSource resultSource)> ImportConfigurationAsync(string filePath, EventHandler<ProgressChangedEventArgs> progressEventHandler, CancellationToken cancellationToken)
        {
            _Logger.Info($"[ImportConfigurationAsync] filePath='{filePath}'");
            AbstractSystemConfigurationCsvImporter importer = null;
            try
            {
                filePath = Path.GetFullPath(filePath);
                // The extension is trimmed and upper-cased, so 'data.ibn' and 'DATA.IBN' both
                // select IbnFileImporter. Any other extension throws, and the catch below turns
                // that into a failed ImportResult.
                importer = Path.GetExtension(filePath).Trim().ToUpperInvariant() switch
                {
                    ".IBN" => new IbnFileImporter(),

                    _ => throw new NotSupportedException("File type fileEnding is not supported!")
                };

                if (progressEventHandler != null)
                {
                    importer.OnProgressChanged += progressEventHandler;
                }

                (ImportResult importResult, ISystemConfiguration systemConfig) = await importer.ImportAsync(filePath, cancellationToken).ConfigureAwait(false);
                // A failed import returns its result with no data source and registers nothing.
                if (!importResult.WasSuccessful)
                {
                    return (importResult, null);
                }

                ImportedSystemConfigurationDataSource dataSource = new ImportedSystemConfigurationDataSource(importResult.DataSourceInfo, systemConfig);
                lock (_DataSourcesLock)
                {
                    // The new source is registered only after a successful import. A duplicate
                    // SourceId makes Add throw, which the catch reports as an import failure.
                    _DataSources.Add(dataSource.DataSourceInfo.SourceId, dataSource);
                }

                return (importResult, dataSource);
            }
            catch (Exception e)
            {
                return (ImportResult.FromException(e), null);
            }
            finally
            {
                // The handler is detached on every path so the importer does not keep the caller's
                // subscriber. The importer stays null if the extension switch threw.
                if (progressEventHandler != null && importer != null)
                {
                    importer.OnProgressChanged -= progressEventHandler;
                }

                (importer as IDisposable)?.Dispose();
            }
        }

        public async Task<ExportResult> ExportConfigurationAsync(string filePath, ISystemConfiguration configuration, FileHeader fileHeader, EventHandler<ProgressChangedEventArgs> progressEventHandler, CancellationToken cancellationToken)
        {
            _Logger.Info($"[ExportConfigurationAsync] filePath='{filePath}'");
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return ExportResult.FromException(new ArgumentNullException(nameof(filePath)));
            }

            if (configuration == null)
            {
                return ExportResult.FromException(new ArgumentNullException(nameof(configuration)));
            }

            try
            {
                // Dispatches by runtime type: only IbnConfiguration has an exporter, and every
                // other configuration yields a NotSupported result rather than an exception.
                return configuration switch
                {
                    Communication.Legacy.Ibn.Data.IbnConfiguration ibnConfiguration => await ExportIbnConfigurationAsync(filePath, ibnConfiguration, fileHeader, progressEventHandler, cancellationToken).ConfigureAwait(false),
                    _ => ExportResult.FromError(ExportResultCode.NotSupported, new NotSupportedException($"Export of configuration type '{configuration.GetType().Name}' is not supported!"))
                };
            }
            catch (Exception e)
            {
                return ExportResult.FromException(e);
            }
        }

        public bool CloseDataSource(string sourceId)
        {
            // A blank ID throws here, unlike GetSystemConfigurationAsync and LockConnection, which
            // log and return.
            if (string.IsNullOrWhiteSpace(sourceId))
            {
                throw new ArgumentNullException(nameof(sourceId));
            }

            // Disposal, removal and unlocking happen under one lock, so a closed ID is afterwards
            // neither retrievable nor still locked.
            lock (_DataSourcesLock)
            {
                bool hasDataSource = _DataSources.TryGetValue(sourceId, out ISystemConfigurationDataSource source);
                if (!hasDataSource)
                {
                    _Logger.Error("Tried to close system configuration data source, that was not available anymore.");
                    return false;
                }

                (source as IDisposable)?.Dispose();
                _DataSources.Remove(sourceId);
                _LockedDataSources.Remove(sourceId);
            }

            return true;
        }

        public IEnumerable<IBoilerConnection> GetCompatibleConnection(ISystemConfiguration.ConfigurationType configType, BoilerControllerType? controllerType)
        {
            IReadOnlyDictionary<string, IBoilerConnection> availableConnections = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().AvailableConnections;
            // The Where filter runs lazily, each time the returned sequence is enumerated, not
            // when this method returns.
            return availableConnections
                   .Where(x =>
                   {
                       // Example: Ibn with controllerType null keeps Ltc3200, Sps4000 and Unknown
                       // connections. Cfg with controllerType Ltc3200 keeps none, because the Cfg
                       // branch accepts only Sps4000.
                       BoilerControllerType type = x.Value.ConnectionInfo.ControllerType;
                       // Filter by controller type if set:
                       if (controllerType != null && type != controllerType.Value)
                       {
                           return false;
                       }

                       // Filter by requested configuration type and the controller type
                       return configType switch
                       {
                           ISystemConfiguration.ConfigurationType.Ibn => type == BoilerControllerType.Ltc3200 || type == BoilerControllerType.Sps4000 || type == BoilerControllerType.Unknown,

                           ISystemConfiguration.ConfigurationType.Cfg => type == BoilerControllerType.Sps4000,

                           _ => false,
                       };
                   })
                   .Select(x => x.Value);
        }

        public void LockConnection(string connectionId, bool doLock)
        {
            if (string.IsNullOrWhiteSpace(connectionId))
            {
                _Logger.Error("[LockConnection] ID was null or empty.");
                return;
            }

            lock (_DataSourcesLock)
            {
                // Locking an already locked ID adds nothing, and unlocking an unlocked ID changes
                // nothing. Lock calls therefore do not nest: one unlock releases any number of
                // locks.
                if (doLock)
                {
                    if (!_LockedDataSources.Contains(connectionId))
                    {
                        _LockedDataSources.Add(connectionId);
                    }
                }
                else
                {
                    _LockedDataSources.Remove(connectionId);
                }
            }
        }

        private bool CreateLiveDataSource(AbstractDataSourceInfo sourceInfo)
        {
            // Only connected-boiler infos of the LiveDataSourceInfo type are accepted; anything
            // else logs and returns false without touching the dictionary.
            if (sourceInfo.SourceType != DataSourceType.ConnectedBoiler)
            {
                _Logger.Error("Called CreateLiveDataSource for an imported file!");
                return false;
            }

            if (sourceInfo is LiveDataSourceInfo liveSourceInfo)
            {
                // The data source is built before the lock is taken. Its constructor throws
                // KeyNotFoundException when the manager has no connection for the ID, and that
                // exception is not caught here.
                ISystemConfigurationDataSource dataSource = new LiveSystemConfigurationDataSource(liveSourceInfo);
                lock (_DataSourcesLock)
                {
                    _DataSources.Add(sourceInfo.SourceId, dataSource);
                }

                return true;
            }

            _Logger.Error("Called CreateLiveDataSource for with an unexpected source info implementation!");
            return false;
        }

        private async Task<ExportResult> ExportIbnConfigurationAsync(string filePath, Communication.Legacy.Ibn.Data.IbnConfiguration configuration, FileHeader fileHeader, EventHandler<ProgressChangedEventArgs> progressEventHandler, CancellationToken cancellationToken)
        {
            _Logger.Info($"[ExportIbnConfigurationAsync] filePath='{filePath}'");
            // The argument checks are repeated here and return a failed result rather than
            // throwing.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return ExportResult.FromException(new ArgumentNullException(nameof(filePath)));
            }

            if (configuration == null)
            {
                return ExportResult.FromException(new ArgumentNullException(nameof(configuration)));
            }

            IbnFileExporter exporter = new IbnFileExporter();
            try
            {
                if (progressEventHandler != null)
                {
                    exporter.OnProgressChanged += progressEventHandler;
                }

                // The true argument lets the exporter overwrite an existing file at filePath.
                return await exporter.ExportAsync(filePath, configuration, fileHeader, true, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                return ExportResult.FromException(e);
            }
            finally
            {
                // Detaching in finally keeps the caller's handler off the exporter whether the
                // export succeeded, failed or was cancelled.
                if (progressEventHandler != null)
                {
                    exporter.OnProgressChanged -= progressEventHandler;
                }

                (exporter as IDisposable)?.Dispose();
            }
        }
    }
}
