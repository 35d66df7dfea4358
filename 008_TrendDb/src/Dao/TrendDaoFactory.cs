using System;
using Common.Util;
using JetBrains.Annotations;
using Org.BouncyCastle.Utilities.Date;
using Org.BouncyCastle.Utilities.Encoders;
using Trend.Db.Dao.Core;
using Trend.Db.Dao.Decorator;

namespace Trend.Db.Dao
{
    /// <summary>
    /// Factory to create trend dao instances.
    /// </summary>
    [PublicAPI]
    public static class TrendDaoFactory
    {
        /// <summary>
        /// Live and import daos are both disposed on this interval, 240 minutes or 4 hours.
        /// </summary>
        private const int DEFAULT_DISPOSE_INTERVAL_MINUTES = 240;
        /// <summary>
        /// Short due time, 2 minutes, passed to the dispose decorator for use around size limit
        /// handling.
        /// </summary>
        private const int SIZE_LIMIT_HANDLING_DISPOSE_DUE_TIME_MINUTES = 2;

        /// <summary>
        /// Create the dao for storing live trend data.
        /// </summary>
        /// <param name="connectionString">Required connection string.</param>
        /// <param name="maxSizeInMb">Maximum database size in mb.</param>
        /// <param name="sizeLimitReachedHandler">Optional action that gets invoked if the database size limit is reached.</param>
        /// <returns>Configured dao.</returns>
        public static ITrendDao CreateForLiveData(LiteDbConnectionString connectionString, long maxSizeInMb, ISizeLimitReachedHandler sizeLimitReachedHandler)
        {
            if (connectionString == null)
                throw new ArgumentNullException(nameof(connectionString));

            // The live store is created with false and the import store with true; the flag's
            // meaning lives in TrendDao.
            TrendDao dao = new TrendDao(false);
            SizeLimitReachedHandlerCollection sizeLimitHandler = new SizeLimitReachedHandlerCollection();
            // The caller's handler is wrapped in a collection so that the decorators and the dao
            // share one handler set.
            sizeLimitHandler.AddHandler(sizeLimitReachedHandler);

            try
            {
                // The megabyte limit is turned into bytes, so 100 becomes 104857600. The live
                // store always starts from a new file.
                dao.Initialize(connectionString, DbFileMode.CreateNew, true, maxSizeInMb * 1024 * 1024, sizeLimitHandler);
            }
            catch
            {
                // Detach the caller's handler before disposing so that a failed dao cannot call
                // back into it.
                sizeLimitHandler.RemoveHandler(sizeLimitReachedHandler);
                dao.DeleteOnDispose = true;  // cleanup potentially created files while using the live mode
                dao.Dispose();
                throw;
            }

            // Synchronization is the outer layer, so every call, including those that reach the
            // periodic dispose logic, goes through it.
            return new SynchronizedAccessDecorator(
                new PeriodicDisposeDecorator(
                    dao,
                    sizeLimitHandler,
                    TimeSpan.FromMinutes(DEFAULT_DISPOSE_INTERVAL_MINUTES),
                    TimeSpan.FromMinutes(SIZE_LIMIT_HANDLING_DISPOSE_DUE_TIME_MINUTES)), 
                sizeLimitHandler);
        }

        /// <summary>
        /// Create the dao for storing imported data.
        /// </summary>
        /// <param name="connectionString">Required connection string.</param>
        /// <param name="fileMode">Mode how to open/create database file.</param>
        /// <returns>Configured dao.</returns>
        public static ITrendDao CreateForImport(LiteDbConnectionString connectionString, DbFileMode fileMode)
        {
            if (connectionString == null)
                throw new ArgumentNullException(nameof(connectionString));

            TrendDao dao = new TrendDao(true);

            try
            {
                // The value -1 and a null handler mean imported stores get no size cap.
                dao.Initialize(connectionString, fileMode, true, -1, null);
            }
            catch
            {
                // Delete on failure even for an existing file mode; files the failed
                // initialization created are removed with the dao.
                dao.DeleteOnDispose = true;  // cleanup potentially created files
                dao.Dispose();
                throw;
            }

            // Import daos have no size handlers, but the dispose decorator still needs a
            // collection, so an empty one is passed.
            SizeLimitReachedHandlerCollection handlerCollection = new SizeLimitReachedHandlerCollection();
            return new PeriodicDisposeDecorator(
                dao,
                handlerCollection,
                TimeSpan.FromMinutes(DEFAULT_DISPOSE_INTERVAL_MINUTES),
                TimeSpan.FromMinutes(SIZE_LIMIT_HANDLING_DISPOSE_DUE_TIME_MINUTES));
        }
    }
}
