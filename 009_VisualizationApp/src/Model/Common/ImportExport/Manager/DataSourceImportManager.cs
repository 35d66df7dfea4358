/*
 * Routes a file import to the model that handles its kind and keeps a registry of the resulting
 * data sources, keyed by source id. ImportFileAsync maps the file extension to a category and
 * checks the license for it. It then awaits the matching model's import and, on success, adds the
 * returned source to the registry. CloseFileAsync looks the id up, asks the same kind of model to
 * close it and removes it only when that model reports success. Bad paths, unknown extensions,
 * missing licenses and exceptions from a model import come back as ImportResult values; closing an
 * unhandled category throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.Model.Diagnosis.Errors;
using Visualization.App.Model.SystemConfiguration;
using Visualization.App.Model.TrendSystem;

namespace Visualization.App.Model.Common.ImportExport.Manager
{
    internal class DataSourceImportManager : IDataSourceImportManager
    {
        #region FIELDS

        private readonly ILog _Logger = Logging.Logger.Default();

        /// <summary>
        /// A ConcurrentDictionary, since the code after each awaited import uses
        /// ConfigureAwait(false) and can run on a thread-pool thread.
        /// </summary>
        private readonly ConcurrentDictionary<string, IImportedDataSource> _DataSources
            = new ConcurrentDictionary<string, IImportedDataSource>();

        #endregion

        #region EVENTS METHODS

        public async Task<ImportResult> ImportFileAsync(string filePath, EventHandler<ProgressChangedEventArgs> progressEventHandler, CancellationToken cancellationToken)
        {
            ImportedDataSourceInfo.Category category;
            ImportResult importResult;
            IImportedDataSource dataSource;

            // ArgumentNullException must be caught before ArgumentException because it derives
            // from it. Both mean an empty or extension-less path, while NotSupportedException
            // means an unknown extension.
            try { category = GetDataSourceCategoryFromFilePath(filePath); }
            catch (ArgumentNullException e) { return ImportResult.FromError(ImportResultCode.InvalidPath, e); }
            catch (ArgumentException e) { return ImportResult.FromError(ImportResultCode.InvalidPath, e); }
            catch (NotSupportedException e) { return ImportResult.FromError(ImportResultCode.UnknownFileType, e); }

            // Only trend and configuration categories are gated; error logs pass without a license
            // check.
            if (!HasSufficientLicenseForImport(category))
            {
                _Logger.Warn($"Tried to import a file (category={category}), but the user license(s) were not sufficient.");
                return ImportResult.FromError(ImportResultCode.InsufficientLicense, null);
            }

            try
            {
                // Any exception from the model imports, including OperationCanceledException from
                // a cancelled token, goes to ImportResult.FromException below instead of reaching
                // the caller.
                switch (category)
                {
                    case ImportedDataSourceInfo.Category.TrendRecording:
                        (importResult, dataSource) = await ImportTrendRecordingAsync(filePath, progressEventHandler, cancellationToken).ConfigureAwait(false);
                        break;

                    // ConfigurationIbn and ConfigurationCfg share one import path, and the
                    // configuration model receives only the file path, not the category.
                    case ImportedDataSourceInfo.Category.ConfigurationIbn:
                        (importResult, dataSource) = await ImportConfigurationFileAsync(filePath, progressEventHandler, cancellationToken).ConfigureAwait(false);
                        break;

                    case ImportedDataSourceInfo.Category.ConfigurationCfg:
                        (importResult, dataSource) = await ImportConfigurationFileAsync(filePath, progressEventHandler, cancellationToken).ConfigureAwait(false);
                        break;

                    case ImportedDataSourceInfo.Category.ErrorLog:
                        (importResult, dataSource) = await ImportErrorLogFileAsync(filePath, progressEventHandler, cancellationToken).ConfigureAwait(false);
                        break;

                    default: throw new NotSupportedException("Importer for this file type is not integrated yet.");
                }
            }
            catch (Exception e)
            {
                return ImportResult.FromException(e);
            }

            if (importResult is null)
            {
                _Logger.Error("Import result was unexpected null.");
                return ImportResult.FromError(ImportResultCode.UnknownError, null);
            }

            // A failed import, or one that returned no data source, is passed back as is and
            // nothing is registered.
            if (!importResult.WasSuccessful || dataSource is null) { return importResult; }

            // A duplicate SourceId leaves the already registered source in place. The new one is
            // disposed if it implements IDisposable, yet the successful result is still returned.
            if(!_DataSources.TryAdd(dataSource.DataSourceInfo.SourceId, dataSource))
            {
                _Logger.Error("Failed to data source to the imported data sources map.");
                (dataSource as IDisposable)?.Dispose();
            }

            return importResult;
        }

        /// <summary>
        /// Each access copies the map into a new dictionary, so the caller holds a snapshot that
        /// later imports or closes do not change.
        /// </summary>
        public IReadOnlyDictionary<string, IImportedDataSource> AvailableDataSources
            => _DataSources.ToDictionary(x => x.Key, x => x.Value);

        /// <summary>
        /// Runs synchronously and wraps its result in a completed task. The NotSupportedException
        /// for an unhandled category is therefore thrown directly from the call, not through the
        /// task.
        /// </summary>
        public Task<CloseResult> CloseFileAsync(string sourceId, bool doForce)
        {
            if (!_DataSources.TryGetValue(sourceId, out IImportedDataSource dataSource))
            {
                _Logger.Error("Tried to close an imported data source which was not available anymore.");
                return Task.FromResult(CloseResult.FromError(CloseResultCodeFlags.UnknownError, null));
            }

            bool success;
            // Close is dispatched by the category stored on the source, to the same model type
            // that imported it.
            switch (dataSource.DataSourceCategory)
            {
                case ImportedDataSourceInfo.Category.TrendRecording:
                    success = SimpleIoc.Default.GetInstance<ITrendModel>().CloseDataSource(sourceId);
                    break;

                case ImportedDataSourceInfo.Category.ConfigurationIbn:
                case ImportedDataSourceInfo.Category.ConfigurationCfg:
                    success = SimpleIoc.Default.GetInstance<ISystemConfigurationModel>().CloseDataSource(sourceId);
                    break;

                case ImportedDataSourceInfo.Category.ErrorLog:
                    success = SimpleIoc.Default.GetInstance<IErrorLogsModel>().CloseDataSource(sourceId);
                    break;

                default:
                    _Logger.Error($"Called {nameof(CloseFileAsync)} for data source of type {dataSource.DataSourceCategory}. The close operation is not implemented yet.");
                    throw new NotSupportedException("The close operation for this type is not supported/implemented yet!");
            }

            // When the model reports failure the source stays registered, so the close can be
            // retried with the same id.
            if(success && !_DataSources.TryRemove(sourceId, out IImportedDataSource _))
            {
                _Logger.Warn("Tried to remove imported data source from lookup table, but it could not be found anymore.");
            }

            return Task.FromResult(success ? CloseResult.FromSuccess() : CloseResult.FromError(CloseResultCodeFlags.UnknownError, null));
        }

        #endregion

        #region PRIVATE METHODS

        /// <summary>
        /// Decides by extension only, ignoring case and surrounding whitespace: "Rec.Zip" gives
        /// ".ZIP" and TrendRecording, ".csv" also maps to TrendRecording and ".fpr" to ErrorLog.
        /// </summary>
        private ImportedDataSourceInfo.Category GetDataSourceCategoryFromFilePath(string filePath)
        {
            // Null, empty and whitespace-only paths all raise ArgumentNullException, which
            // ImportFileAsync reports as InvalidPath.
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentNullException(nameof(filePath));
            if (!System.IO.Path.HasExtension(filePath))
            {
                _Logger.Warn($"Tried to import an file without a file extension.");
                throw new ArgumentException("Cannot detect data source type from a file without an extension!", nameof(filePath));
            }

            var extension = System.IO.Path.GetExtension(filePath).ToUpperInvariant().Trim();
            switch (extension)
            {
                case ".CSV": return ImportedDataSourceInfo.Category.TrendRecording;
                case ".ZIP": return ImportedDataSourceInfo.Category.TrendRecording;

                case ".FPR": return ImportedDataSourceInfo.Category.ErrorLog;

                case ".IBN": return ImportedDataSourceInfo.Category.ConfigurationIbn;
                case ".CFG": return ImportedDataSourceInfo.Category.ConfigurationCfg;

                default: throw new NotSupportedException($"Import of {extension} files is not supported!");
            }
        }

        private static bool HasSufficientLicenseForImport(ImportedDataSourceInfo.Category forCategory)
            => forCategory switch
            {
                ImportedDataSourceInfo.Category.TrendRecording => ViewFeatureManager.Instance.IsTrending,
                ImportedDataSourceInfo.Category.ConfigurationIbn => ViewFeatureManager.Instance.IsSystemConfigurationGet,
                ImportedDataSourceInfo.Category.ConfigurationCfg => ViewFeatureManager.Instance.IsSystemConfigurationGet,
                _ => true
            };

        #endregion

        #region IMPORT TYPE SPECIFIC OPERATIONS

        /// <summary>
        /// Throws before the model is resolved if cancellation was already requested; after that
        /// the model's import handles the token.
        /// </summary>
        private static Task<(ImportResult importResult, IImportedDataSource importedDataSource)> ImportTrendRecordingAsync(string filePath, EventHandler<ProgressChangedEventArgs> progressEventHandler, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return SimpleIoc.Default.GetInstance<ITrendModel>().ImportTrendAsync(filePath, progressEventHandler, cancellationToken);
        }

        /// <summary>
        /// Serves both configuration categories, with the same early cancellation check as the
        /// trend import.
        /// </summary>
        private static Task<(ImportResult importResult, IImportedDataSource importedDataSource)> ImportConfigurationFileAsync(string filePath, EventHandler<ProgressChangedEventArgs> progressEventHandler, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return SimpleIoc.Default.GetInstance<ISystemConfigurationModel>().ImportConfigurationAsync(filePath, progressEventHandler, cancellationToken);
        }

        private static Task<(ImportResult importResult, IImportedDataSource importedDataSource)> ImportErrorLogFileAsync(string filePath, EventHandler<ProgressChangedEventArgs> progressEventHandler, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return SimpleIoc.Default.GetInstance<IErrorLogsModel>().ImportErrorLogsAsync(filePath, progressEventHandler, cancellationToken);
        }

        #endregion
    }
}
