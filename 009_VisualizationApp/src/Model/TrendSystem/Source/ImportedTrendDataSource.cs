/*
 * Wraps a trend file imported from disk as a read-only trend data source. CreateFromFileAsync
 * picks a CSV or ZIP importer by file extension, runs it into temporary LiteDB storage, and builds
 * the source only from a successful result. The constructor copies the DAO, source info and
 * embedded tab configuration, and builds lookup tables of trend lines and precomputed statistics
 * keyed by value id. Later queries read those tables or go to the DAO. Dispose releases the DAO,
 * after which trend line lookups return null.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Common.Data;
using Common.Util;

using Trend.Db.Dao;

using Org.BouncyCastle.Utilities.Date;

using Visualization.App.Model.TrendSystem.IO.Import;
using Visualization.App.Model.TrendSystem.Statistics;
using Visualization.App.Model.TrendSystem.Config.Tabs;

using Logging;

using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport;

namespace Visualization.App.Model.TrendSystem.Source
{
    internal class ImportedTrendDataSource : ITrendDataSource, IImportedDataSource
    {
        /// <summary>
        /// Backs all data queries; Dispose disposes it and sets it to null.
        /// </summary>
        private IReadOnlyTrendDao _TrendDao;

        private bool _DisposedValue = false;

        /// <summary>
        /// Statistics computed during import, keyed by value id; nothing here changes them
        /// afterwards.
        /// </summary>
        private readonly IReadOnlyDictionary<string, TrendValueStatisticItem> _OverallStatistics;

        /// <summary>
        /// Trend lines by value id, so GetTrendline is a single dictionary lookup.
        /// </summary>
        private readonly IReadOnlyDictionary<string, ITrendLine> _TrendLinesLookupTable;

        public TrendTabConfiguration EmbeddedConfiguration { get; }

        #region Construction

        /// <summary>
        /// Private, so instances come only from CreateFromFileAsync, which calls this only for
        /// successful results.
        /// </summary>
        private ImportedTrendDataSource(TrendImportResult importResult)
        {
            if(!importResult.WasSuccessful)
            {
                throw new InvalidOperationException("Cannot create a data source for a failed import!");
            }

            _TrendDao = importResult.TrendDao;
            DataSourceInfo = importResult.DataSourceInfo;
            ConstantSourceId = DataSourceInfo.SourceId;

            EmbeddedConfiguration = importResult.TrendConfiguration;

            // The DAO stores timestamps as Unix milliseconds, so a stored 0 converts to
            // DateTime.UnixEpoch.
            DateTime startTimestamp = DateTimeUtilities.UnixMsToDateTime(_TrendDao.StartTimestamp);
            DateTime endTimestamp = DateTimeUtilities.UnixMsToDateTime(_TrendDao.EndTimestamp);

            // An epoch on either bound is read as an empty import; this only logs a warning, and
            // the range is still built.
            if(startTimestamp == DateTime.UnixEpoch || endTimestamp == DateTime.UnixEpoch)
            {
                Logger.Default().Warn("Imported trend has no data!");
            }

            AvailableDataRange = new TimeStampRange(startTimestamp, endTimestamp);
            // ToDictionary throws on a duplicate ValueId, so each imported trend line and each
            // statistic needs a distinct id.
            _TrendLinesLookupTable = importResult.TrendLines.ToDictionary(x => x.ValueId, x => x);
            _OverallStatistics = importResult.Statistics.ValueStatistics.ToDictionary(x => x.ValueId, x => x);
        }

        /// <summary>
        /// Returns a result tuple instead of throwing for an unsupported extension, with a null
        /// data source whenever the import did not succeed. A missing file throws
        /// FileNotFoundException, and import exceptions are rethrown after cleanup.
        /// </summary>
        public static async Task<(ImportResult importResult, ImportedTrendDataSource dataSource)> CreateFromFileAsync(string filePath, EventHandler<ProgressChangedEventArgs> progressChanged, CancellationToken cancellationToken)
        {
            // WARNING! Public API! Do not change behavior or method signature!

            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("Provided file not found!", filePath);
            }

            // Normalized so the switch matches regardless of case, e.g. "trend.Zip" gives ".ZIP";
            // a path without an extension gives an empty string and falls to the default case.
            string extensionUpperCase = Path.GetExtension(filePath)?.Trim().ToUpperInvariant();

            // Select the appropriate importer based on the file extension
            ITrendImporter importer;

            switch (extensionUpperCase)
            {
                case ".CSV":
                    importer = new TrendCsvImporter(filePath);
                    break;

                case ".ZIP":
                    importer = new TrendNxgZipImporter(filePath);
                    break;

                default:
                    // No importer exists on this path, so there is no handler to detach before
                    // returning.
                    ImportResult result = ImportResult.FromError(
                        ImportResultCode.NotSupported,
                        new FileFormatException($"File extension '{extensionUpperCase}' is not supported."));

                    return (result, null);
            }

            if(progressChanged != null) // Subscribe our progress event listener if one has been provided (can be null)
            {
                importer.OnProgressChanged += progressChanged;
            }

            ImportedTrendDataSource dataSource = null;
            IReadOnlyTrendDao resultingTrendDao = null;

            // Settings for the store the importer writes into: writable, not shared and temporary.
            var connectionString = new LiteDbConnectionString
            {
                IsReadOnly = false,
                IsShared = false,
                IsTemporary = true
            };

            try
            {
                // Trigger the import
                TrendImportResult importResult = await importer.ImportAsync(connectionString, cancellationToken).ConfigureAwait(false);

                // A failed import yields no data source; the caller reads the failure from the
                // returned result.
                if(importResult.WasSuccessful)
                {
                    resultingTrendDao = importResult.TrendDao;
                    dataSource = new ImportedTrendDataSource(importResult);
                }

                return (importResult, dataSource);
            }
            catch
            {
                // On any error, release unmanaged ressources and thow the exception up
                dataSource?.Dispose();
                // If the constructor throws, dataSource is still null but the DAO was already
                // captured, so it is released here.
                resultingTrendDao?.Dispose();

                throw;
            }
            finally
            {
                // Runs on success, failure and cancellation alike, so the importer does not keep
                // the caller's handler.
                if (progressChanged != null)
                {
                    importer.OnProgressChanged -= progressChanged;
                }
            }
        }


        #endregion


        #region Props

        public ImportedDataSourceInfo.Category DataSourceCategory => DataSourceInfo.DataSourceCategory;

        public ImportedDataSourceInfo DataSourceInfo { get; }

        public string ConstantSourceId { get; }

        AbstractDataSourceInfo IDataSource.DataSourceInfo => DataSourceInfo;

        #endregion


        #region Events

        public event EventHandler<NewTrendDataEventArgs> OnNewTrendData;

        public event EventHandler<AvailableValuesChangedEventArgs> OnAvailableValuesChanged;

        #endregion


        #region Methods

        /// <summary>
        /// Fixed at construction from the DAO's start and end timestamps.
        /// </summary>
        public TimeStampRange AvailableDataRange { get; }

        public TrendDataBlock GetData(DateTime start, DateTime end, IReadOnlyList<string> valueIds, bool includeBefore, bool includeAfter)
        {
            // Both bounds are converted to Unix milliseconds to match the DAO; includeBefore and
            // includeAfter pass straight through.
            long startTicks = DateTimeUtilities.DateTimeToUnixMs(start),
                endTicks = DateTimeUtilities.DateTimeToUnixMs(end);

            return _TrendDao.GetTrendData(startTicks, endTicks, includeBefore, includeAfter, valueIds);
        }

        /// <summary>
        /// Builds a new list on each call and returns null once disposed.
        /// </summary>
        public IReadOnlyList<ITrendLine> GetTrendLines(TrendLineFilter mode)
        {
            if (_DisposedValue)
            {
                return null;
            }

            // Filter trend lines based on chosen filter mode
            switch (mode)
            {
                case TrendLineFilter.OnlyVisibleBinary:
                    // Keeps only lines whose IsBinary flag is set.
                    return _TrendLinesLookupTable.Values.Where(x => x.IsBinary).ToList();

                // None, Recording and any other mode return every imported line.
                case TrendLineFilter.None:
                case TrendLineFilter.Recording:
                default:
                    return _TrendLinesLookupTable.Values.ToList();
            }
        }

        /// <summary>
        /// Returns null when disposed, when valueId is null (a null dictionary key would throw) or
        /// when the id was not imported.
        /// </summary>
        public ITrendLine GetTrendline(string valueId)
        {
            if (_DisposedValue || valueId == null)
            {
                return null;
            }

            if (_TrendLinesLookupTable.TryGetValue(valueId, out ITrendLine result))
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// The timestamp takes no part, because imported statistics cover the whole file and were
        /// computed at import time.
        /// </summary>
        public IEnumerable<TrendValueStatisticItem> GetStatisticsForAllData(IReadOnlyList<string> valueIds, in DateTime a)
        {
            if(_OverallStatistics == null)
            {
                Logger.Default().Error("Failed to fetch statistics for imported source.");
                return null;
            }

            // Ids without statistics are skipped, so the sequence can be shorter than valueIds; it
            // is evaluated only when enumerated.
            return valueIds.Where(_OverallStatistics.ContainsKey).Select(x => _OverallStatistics[x]);
        }

        IReadOnlyTrendDao ITrendDataSource.GetDataAccessObject()
        {
            return _TrendDao;
        }

        /// <summary>
        /// The flag is set before the DAO is released, so a second call returns at once.
        /// </summary>
        public void Dispose()
        {
            if (_DisposedValue) // Prevent multiple Dispose-Calls 
            {
                return;
            }

            _DisposedValue = true;

            _TrendDao?.Dispose();
            _TrendDao = null;
        }

        #endregion


        /// <summary>
        /// Explicit interface implementation that forwards its arguments to the public overload.
        /// </summary>
        IEnumerable<TrendValueStatisticItem> ITrendDataSource.GetStatisticsForAllData(IReadOnlyList<string> valueIds, in DateTime availableRangeEndTimestamp)
        {
            return GetStatisticsForAllData(valueIds, availableRangeEndTimestamp);
        }
    }
}
