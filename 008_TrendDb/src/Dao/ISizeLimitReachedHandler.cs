using System;
using Common.Data;
using JetBrains.Annotations;

namespace Trend.Db.Dao
{
    /// <summary>
    /// Interface for size limit reached handle.
    /// </summary>
    [PublicAPI]
    public interface ISizeLimitReachedHandler
    {
        /// <summary>
        /// Callback to implement that can free up some space.
        /// </summary>
        /// <param name="availableRange">Available time range in the instance and the current part of the instance.</param>
        /// <param name="instance">Instance that reached the size limit.</param>
        /// <param name="freeSpaceAction">Action for the value timestamp that actually has been freed.</param>
        void OnTrendDaoSizeLimitReached(TimeStampRange availableRange, IReadOnlyTrendDao instance, Action<DateTime> freeSpaceAction);

        /// <summary>
        /// Enter size limit reached handling.
        /// </summary>
        void OnTrendDaoSizeLimitReachedEnter() { }

        /// <summary>
        /// Exit size limit reached handling.
        /// </summary>
        void OnTrendDaoSizeLimitReachedExit() { }
    }
}
