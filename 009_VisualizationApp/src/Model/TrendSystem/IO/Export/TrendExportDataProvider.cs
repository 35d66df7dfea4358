using System;
using System.Collections.Generic;

using Trend.Db.Dao;

namespace Visualization.App.Model.TrendSystem.IO.Export
{
    /// <summary>Default implementation of a trend export data provider. </summary>
    internal class TrendExportDataProvider : ITrendExportDataProvider
    {
        #region  Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="TrendExportDataProvider"/> class. 
        /// </summary>
        /// <param name="id">The ID of the recording system this data provider references. </param>
        /// <param name="dao">The Data Access Object that encapsulates the actual recording data.</param>
        /// <param name="trendLines">The trend lines that are relevant for the recording. </param>
        /// <exception cref="ArgumentNullException">
        ///     Parameter <paramref name="id"/> or <paramref name="dao"/> or <paramref name="trendLines"/> is null. 
        /// </exception>
        public TrendExportDataProvider(string id, IReadOnlyTrendDao dao, IReadOnlyList<ITrendLine> trendLines)
        {
            // All three arguments are required, so the getters below never return null.
            this.Id = id ?? throw new ArgumentNullException(nameof(id));
            _Dao = dao ?? throw new ArgumentNullException(nameof(dao));
            _TrendLines = trendLines ?? throw new ArgumentNullException(nameof(trendLines));
        }

        #endregion


        #region Properties

        /// <summary>
        /// Get the ID of the recording system this data provider references. 
        /// </summary>
        public string Id { get; }

        #endregion


        #region Methods

        /// <summary>
        /// Gets the trend lines that are relevant for the recording system this data provider references. 
        /// </summary>
        /// <returns>A list of trend lines. </returns>
        public virtual IReadOnlyList<ITrendLine> GetTrendLines()
        {
            // Returns the list instance that was passed in, not a copy. The method is virtual so
            // derived providers can supply a different selection of lines.
            return _TrendLines;
        }

        /// <summary>
        /// Gets the Data Access Object that encapsulates the actual recording data. 
        /// </summary>
        /// <returns></returns>
        public IReadOnlyTrendDao GetRecordingDao()
        {
            // Every caller receives the same DAO instance that was passed to the constructor.
            return _Dao;
        }


        #endregion


        #region Fields

        /// <summary>
        /// The Data Access Object that encapsulates the actual recording data.
        /// </summary>
        private readonly IReadOnlyTrendDao _Dao;

        /// <summary>
        /// The trend lines that are relevant for the recording. 
        /// </summary>
        private readonly IReadOnlyList<ITrendLine> _TrendLines;

        #endregion
    }
}
