using System;
using System.Collections.Generic;
using Trend.Db.Dao;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.Model.TrendSystem.Statistics;

namespace Visualization.App.Model.TrendSystem.IO.Import
{
    /// <summary>Represents the result of an actual import.</summary>
    internal class TrendImportResult : ImportResult
    {
        #region Constructors

        /// <summary>Initializes the result from imported trend lines.</summary>
        protected TrendImportResult(ImportResultCode resultCode, ImportedDataSourceInfo dataSourceInfo, Exception exception, IReadOnlyTrendDao trendDao,
                                    IReadOnlyList<ITrendLine> trendLines, TrendValueStatistics statistics, TrendTabConfiguration trendConfiguration = null)
            : base(resultCode, dataSourceInfo, exception)
        {
            // A success result must carry the data store, lines and statistics, so a null here
            // fails at construction rather than later in the consumer.
            TrendDao = trendDao ?? throw new ArgumentNullException(nameof(trendDao));
            TrendLines = trendLines ?? throw new ArgumentNullException(nameof(trendLines));
            Statistics = statistics ?? throw new ArgumentNullException(nameof(statistics));
            // The tab layout is optional and may stay null even on success.
            TrendConfiguration = trendConfiguration;
        }

        /// <summary>Initializes the result from an exception occured import stage.</summary>
        protected TrendImportResult(ImportResultCode resultCode, ImportedDataSourceInfo dataSourceInfo, Exception exception) : base(resultCode, dataSourceInfo, exception)
        { }

        #endregion // constructors
        #region Public properties

        /// <summary>Gets the data access object of the imported trends.</summary>
        public IReadOnlyTrendDao TrendDao { get; }

        /// <summary>Gets the imported trend lines.</summary>
        public IReadOnlyList<ITrendLine> TrendLines { get; }

        /// <summary>Gets the imported trend configuration.</summary>
        public TrendTabConfiguration TrendConfiguration { get; }

        /// <summary>Gets the statistics of the imported trend values.</summary>
        public TrendValueStatistics Statistics { get; }

        #endregion // public properties

        // Factory

        /// <summary>Creates an import result for an error with the specified error code.</summary>
        public static TrendImportResult FromError(ImportResultCode errorCode, Exception exception = null)
        {
            // Error results never carry data, so allowing Success here would yield a success whose
            // data properties are all null.
            if (errorCode == ImportResultCode.Success)
                throw new ArgumentException("Creating an error import result with result code success is invalid!", nameof(errorCode));

            // Error results carry no data source info, and their data properties stay null;
            // callers must check the result code before reading them.
            return new TrendImportResult(errorCode, null, exception);
        }

        /// <summary>Creates an import result for an exception occured during the import process.</summary>
        public static TrendImportResult FromException(Exception exception)
        {
            // The exception is mapped to a result code by the base class's factory, so the code
            // stays consistent with plain import results; the rest of that base result is dropped,
            // and the data source info stays null.
            return new TrendImportResult(ImportResult.FromException(exception).ResultCode, null, exception);
        }

        /// <summary>Creates an import result for a successful import.</summary>
        public static TrendImportResult FromSuccess(ImportedDataSourceInfo dataSourceInfo, IReadOnlyTrendDao dao, IReadOnlyList<ITrendLine> trendLines,
                                                    TrendValueStatistics statistics, TrendTabConfiguration trendConfiguration = null)
        {
            // Only success results require a data source info; error and exception results leave
            // it null.
            if (dataSourceInfo == null)
                throw new ArgumentNullException(nameof(dataSourceInfo), "Cannot create a success import result without a provided data source info!");

            // The null checks on dao, trendLines and statistics are made by the constructor.
            return new TrendImportResult(ImportResultCode.Success, dataSourceInfo, null, dao, trendLines, statistics, trendConfiguration);
        }
    }
}
