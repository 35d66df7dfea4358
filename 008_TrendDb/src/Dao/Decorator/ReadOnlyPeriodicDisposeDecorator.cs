/*
 * Wraps a trend store so that a one-shot timer periodically closes and reopens its database file
 * and ensures its index, while every call passes through a counting semaphore with ten slots. Each
 * ordinary call takes one slot, so up to ten calls run side by side. A reopen or Dispose takes all
 * ten slots, so it runs only when no call is active and blocks new calls until it finishes. The
 * instance registers with a shared size-limit handler collection, which suspends reopening while
 * size handling runs and schedules the next reopen when it ends. The read-only base class covers
 * queries, and the sealed subclass adds the write operations under the same slot rule.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Logging;
using Trend.Db.Dao.Core;
using Trend.Db.Poco;

namespace Trend.Db.Dao.Decorator
{
    #region Task Synchronizing

    /// <summary>
    /// Read-side decorator: forwards each query to the wrapped store inside one semaphore slot and
    /// owns the reopen timer, its retry loop and disposal.
    /// </summary>
    internal class ReadOnlyPeriodicDisposeDecorator : IReadOnlyTrendDao, ISizeLimitReachedHandler
    {
        #region Fields

        //Access synchronizing
        private const int ALLOWED_ACCESS_MAX = 10;
        /// <summary>
        /// Attempts made by a single timer callback; with the backoff below, nine failed attempts
        /// sleep 150, 225, 337, 505, 757, 1135, 1702, 2553 and 3829 ms, and the tenth failure is
        /// logged as fatal.
        /// </summary>
        private const int REOPEN_RETRIES = 10;
        /// <summary>
        /// Due time for the next callback when every attempt of a callback failed, used instead of
        /// the regular interval.
        /// </summary>
        private const int FATAL_RETRY_BACKOFF_TIME_MS = 2000;

        private readonly SizeLimitReachedHandlerCollection _SizeHandlerCollection;
        private readonly ILiteDbTrendDaoImpl _Dao;
        private readonly TimeSpan _DefaultReopenInterval;
        private readonly TimeSpan _SizeHandlingDueTime;
        /// <summary>
        /// Always armed as one-shot with an infinite period; each callback re-arms it in its
        /// finally block, so a slow reopen pushes the next one back instead of overlapping it.
        /// </summary>
        private readonly Timer _ReopenDatabaseTimer;
        /// <summary>
        /// Ten slots: each wrapped call takes one, and a reopen or Dispose takes all of them to run
        /// alone. Protected so the writing subclass uses the same slots.
        /// </summary>
        protected readonly SemaphoreSlim AccessSemaphore;

        /// <summary>
        /// Cleared while size-limit handling runs and by Dispose; ReopenDatabase checks it before
        /// and during slot collection and skips the reopen when it is cleared.
        /// </summary>
        private bool _IsReopenEnabled;
        /// <summary>
        /// Set while a callback runs; reset in the finally block before the timer is re-armed.
        /// </summary>
        private bool _IsInTimerCallback;
        /// <summary>
        /// Held by a reopen and by Dispose's slot collection, so neither can start taking slots
        /// while the other holds some of them.
        /// </summary>
        private readonly object _CallbackLock;
        private bool _IsDisposed;

        #endregion

        //Constructors

        public ReadOnlyPeriodicDisposeDecorator(ILiteDbTrendDaoImpl dao, SizeLimitReachedHandlerCollection sizeHandlerCollection, TimeSpan defaultInterval, TimeSpan afterSizeHandlingDueTime)
        {
            // The reopen interval must be at least one second; the due time after size handling
            // may be zero, which starts the first reopen after handling immediately.
            if(defaultInterval.TotalSeconds < 1) throw new ArgumentOutOfRangeException(nameof(defaultInterval), "Minimum allowed interval is one second!");
            if(afterSizeHandlingDueTime.TotalSeconds < 0) throw new ArgumentOutOfRangeException(nameof(afterSizeHandlingDueTime), "Negative values are not allowed!");

            _Dao = dao ?? throw new ArgumentNullException(nameof(dao));

            _SizeHandlerCollection = sizeHandlerCollection ?? throw new ArgumentNullException(nameof(sizeHandlerCollection));
            // Registering makes the collection call the enter and exit handlers below; Dispose
            // removes the registration.
            _SizeHandlerCollection.AddHandler(this);

            _IsReopenEnabled = true;

            _DefaultReopenInterval = defaultInterval;
            _SizeHandlingDueTime = afterSizeHandlingDueTime;
            AccessSemaphore = new SemaphoreSlim(ALLOWED_ACCESS_MAX, ALLOWED_ACCESS_MAX);

            _ReopenDatabaseTimer = new Timer(OnTimerCallback, null, _DefaultReopenInterval, Timeout.InfiniteTimeSpan);
            _CallbackLock = new object();
        }

        //Other Methods
        private void OnTimerCallback(object state)
        {
            // When the flag is set, this callback returns before the try block, so it does not
            // re-arm the timer and leaves rescheduling to the running callback.
            if(_IsInTimerCallback)
            {
                Logger.Default().Warn("[PeriodicDisposeDecorator.OnTimerCallback] Already in callback.");
                return;
            }

            _IsInTimerCallback = true;
            bool reopenSucceeded = false;
            try
            {
                int retries = 0;
                // The backoff is multiplied by 1.5 before each sleep, so the first wait is 150 ms
                // rather than 100 ms, and the int cast truncates 337.5 to 337.
                int retryBackOffMs = 100;
                while(!reopenSucceeded && retries < REOPEN_RETRIES)
                {
                    retries++;
                    try
                    {
                        // The lock keeps a reopen and Dispose's slot collection from interleaving.
                        lock(_CallbackLock)
                        {
                            ReopenDatabase();
                        }

                        reopenSucceeded = true;
                    }
                    catch(Exception ex)
                    {
                        if(retries < REOPEN_RETRIES)
                        {
                            retryBackOffMs = (int)(1.5 * retryBackOffMs);

                            Logger.Default().Error($"[{nameof(PeriodicDisposeDecorator)}.{nameof(OnTimerCallback)}] Something went wrong while re-opening the database file. Retry in {retryBackOffMs}ms.", ex);
                            Thread.Sleep(retryBackOffMs);
                        }
                        else
                        {
                            Logger.Default().Fatal($"[PeriodicDisposeDecorator.OnTimerCallback] Cannot re-open the database file anymore.", ex);
                            // After the last retry the exception is rethrown to the outer handler,
                            // which keeps it inside the callback; the finally block then reschedules
                            // the timer with the short retry interval.
                            throw;
                        }
                    }
                }
            }
            catch(Exception)
            {
                // Already logged as fatal above; the finally block schedules the next attempt.
            }
            finally
            {
                _IsInTimerCallback = false;

                if(_IsDisposed)
                {
                    Logger.Default().Warn("[PeriodicDisposeDecorator.OnTimerCallback] Instance was disposed during callback. Timer is not being rescheduled again.");
                }
                else
                {
                    // A reopen skipped because reopening was disabled returns without an
                    // exception, so it also counts as success and gets the regular interval.
                    TimeSpan timerInterval = reopenSucceeded
                        ? _DefaultReopenInterval
                        // in case of exception retry as soon as possible (otherwise data might get lost)
                        : TimeSpan.FromMilliseconds(FATAL_RETRY_BACKOFF_TIME_MS);
                    _ReopenDatabaseTimer.Change(timerInterval, Timeout.InfiniteTimeSpan);
                }
            }
        }

        /// <summary>
        /// Takes all ten slots one by one, waiting for each running call to release its slot, then
        /// reopens the file and ensures the index while no other wrapped call can run.
        /// </summary>
        private void ReopenDatabase()
        {
            if(_IsDisposed || !_IsReopenEnabled) return;
            Logger.Default().Debug($"[{nameof(PeriodicDisposeDecorator)}.{nameof(ReopenDatabase)}] Remaining: {AccessSemaphore.CurrentCount}/{ALLOWED_ACCESS_MAX}");
            int acquiredCount = 0;
            try
            {
                //free all access
                for(int i = 0; i < ALLOWED_ACCESS_MAX; i++)
                {
                    // Checked before each wait, so a Dispose or size-limit enter that arrives
                    // during collection stops it at the next check; the finally block gives back
                    // the slots taken so far.
                    if(_IsDisposed || !_IsReopenEnabled) return;
                    AccessSemaphore.Wait();
                    acquiredCount++;
                }

                if(_IsDisposed || !_IsReopenEnabled) return;
                // Reopen and index run only while all ten slots are held; if either throws, the
                // slots are still released and the callback's retry loop tries again.
                _Dao.ReopenDatabaseFile();
                _Dao.EnsureIndex();
            }
            finally
            {
                // Dispose waits for this callback before it disposes the semaphore, so the slots
                // are always given back.
                if(acquiredCount > 0) AccessSemaphore.Release(acquiredCount);
            }
        }

        #region IReadOnlyTrendDao Members

        public long StartTimestamp
        {
            get
            {
                // One slot per call: reads never exclude each other or writes, but they wait while
                // a reopen or Dispose holds all slots.
                AccessSemaphore.Wait();
                try
                {
                    return _Dao.StartTimestamp;
                }
                finally
                {
                    AccessSemaphore.Release();
                }
            }
        }

        public long EndTimestamp
        {
            get
            {
                AccessSemaphore.Wait();
                try
                {
                    return _Dao.EndTimestamp;
                }
                finally
                {
                    AccessSemaphore.Release();
                }
            }
        }

        public bool DeleteOnDispose
        {
            get
            {
                AccessSemaphore.Wait();
                try
                {
                    return _Dao.DeleteOnDispose;
                }
                finally
                {
                    AccessSemaphore.Release();
                }
            }
            set
            {
                AccessSemaphore.Wait();
                try
                {
                    _Dao.DeleteOnDispose = value;
                }
                finally
                {
                    AccessSemaphore.Release();
                }
            }
        }

        public string DatabaseFile
        {
            get
            {
                AccessSemaphore.Wait();
                try
                {
                    return _Dao.DatabaseFile;
                }
                finally
                {
                    AccessSemaphore.Release();
                }
            }
        }

        /// <summary>
        /// As an iterator, this takes its slot only when enumeration starts and keeps it until the
        /// enumeration finishes or the enumerator is disposed, so an enumeration left open holds a
        /// slot and delays any reopen.
        /// </summary>
        public IEnumerable<TrendErrorEntry> GetErrorEntries(long startTimestamp, long endTimestamp)
        {
            AccessSemaphore.Wait();
            try
            {
                foreach(TrendErrorEntry errorEntry in _Dao.GetErrorEntries(startTimestamp, endTimestamp))
                {
                    yield return errorEntry;
                }
            }
            finally
            {
                AccessSemaphore.Release();
            }
        }

        public IEnumerable<TrendConnectionEvent> GetConnectionEvents(long startTimestamp, long endTimestamp)
        {
            AccessSemaphore.Wait();
            try
            {
                foreach(TrendConnectionEvent eventEntry in _Dao.GetConnectionEvents(startTimestamp, endTimestamp))
                {
                    yield return eventEntry;
                }
            }
            finally
            {
                AccessSemaphore.Release();
            }
        }

        public TrendDataBlock GetTrendData(long startTimestamp, long endTimestamp, bool includeBefore, bool includeAfter, IReadOnlyList<string> valueIds)
        {
            AccessSemaphore.Wait();
            try
            {
                return _Dao.GetTrendData(startTimestamp, endTimestamp, includeBefore, includeAfter, valueIds);
            }
            finally
            {
                AccessSemaphore.Release();
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Clearing the flags first makes a running or pending reopen return early at its next
        /// check.
        /// </summary>
        public void Dispose()
        {
            if(_IsDisposed) return;

            _IsDisposed = true;
            _IsReopenEnabled = false;
            _ReopenDatabaseTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _ReopenDatabaseTimer.Dispose();

            // Like a reopen, take every access slot, so the store is disposed only after running
            // reads, writes and a running reopen have finished.
            lock(_CallbackLock)
            {
                for(int i = 0; i < ALLOWED_ACCESS_MAX; i++) AccessSemaphore.Wait();
            }

            AccessSemaphore.Dispose();
            _SizeHandlerCollection.RemoveHandler(this);
            // The wrapped store is disposed last, after the registration is removed, so the
            // size-limit collection no longer reaches this instance.
            _Dao.Dispose();
        }

        #endregion

        #region ISizeLimitReachedHandler Members

        /// <summary>
        /// Called by the size-limit collection when size handling starts: stops the timer and
        /// disables reopens, so ReopenDatabase returns early if a callback is still running.
        /// </summary>
        public void OnTrendDaoSizeLimitReachedEnter()
        {
            _IsReopenEnabled = false;
            _ReopenDatabaseTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Re-enables reopens and schedules the next one after the configured due time rather than
        /// the regular interval.
        /// </summary>
        public void OnTrendDaoSizeLimitReachedExit()
        {
            _IsReopenEnabled = true;
            _ReopenDatabaseTimer.Change(_SizeHandlingDueTime, Timeout.InfiniteTimeSpan);
        }

        public void OnTrendDaoSizeLimitReached(Common.Data.TimeStampRange availableRange, IReadOnlyTrendDao instance, Action<DateTime> freeSpaceAction)
        {
            // nothing to do in this implementation
            return;
        }
        #endregion

    }

    /// <summary>
    /// Adds the write operations; each forwards to the same wrapped object as the base class and
    /// takes one slot, like the reads.
    /// </summary>
    internal sealed class PeriodicDisposeDecorator : ReadOnlyPeriodicDisposeDecorator, ITrendDao
    {
        #region Fields

        private readonly ITrendDao _Dao;

        #endregion

        //Constructors

        public PeriodicDisposeDecorator(ILiteDbTrendDaoImpl dao, SizeLimitReachedHandlerCollection sizeHandlerCollection, TimeSpan defaultInterval, TimeSpan afterSizeHandlingDueTime) : base(dao, sizeHandlerCollection, defaultInterval, afterSizeHandlingDueTime)
        {
            // Same object the base wraps, kept under its writing interface; the base constructor
            // has already rejected null.
            _Dao = dao ?? throw new ArgumentNullException(nameof(dao));
        }

        //Functional methods

        #region ITrendDao Members

        public void EnsureIndex()
        {
            AccessSemaphore.Wait();
            try
            {
                _Dao.EnsureIndex();
            }
            finally
            {
                AccessSemaphore.Release();
            }
        }

        public bool UpdateSizeLimit(long sizeInMb)
        {
            AccessSemaphore.Wait();
            try
            {
                return _Dao.UpdateSizeLimit(sizeInMb);
            }
            finally
            {
                AccessSemaphore.Release();
            }
        }

        public void EnsureIdMapping(IEnumerable<string> ids)
        {
            AccessSemaphore.Wait();
            try
            {
                _Dao.EnsureIdMapping(ids);
            }
            finally
            {
                AccessSemaphore.Release();
            }
        }

        public void AddBoilerErrorEntry(TrendErrorEntry errorEntry)
        {
            AccessSemaphore.Wait();
            try
            {
                _Dao.AddBoilerErrorEntry(errorEntry);
            }
            finally
            {
                AccessSemaphore.Release();
            }
        }

        public void AddConnectionEventEntry(TrendConnectionEvent eventEntry)
        {
            AccessSemaphore.Wait();
            try
            {
                _Dao.AddConnectionEventEntry(eventEntry);
            }
            finally
            {
                AccessSemaphore.Release();
            }
        }

        public void AddValueEntries(IEnumerable<TrendValuesEntry> entries)
        {
            AccessSemaphore.Wait();
            try
            {
                _Dao.AddValueEntries(entries);
            }
            finally
            {
                AccessSemaphore.Release();
            }
        }

        public void FlushCache()
        {
            AccessSemaphore.Wait();
            try
            {
                _Dao.FlushCache();
            }
            finally
            {
                AccessSemaphore.Release();
            }
        }

        /// <summary>
        /// A bulk import holds its slot for the whole call, so a large import delays a reopen until
        /// it returns.
        /// </summary>
        public void BulkImportEntries(IEnumerable<TrendValuesEntry> entries, bool last = false)
        {
            AccessSemaphore.Wait();
            try
            {
                _Dao.BulkImportEntries(entries, last);
            }
            finally
            {
                AccessSemaphore.Release();
            }
        }

        public void UpdateEndTimeStampIfNewer(DateTime timestamp)
        {
            AccessSemaphore.Wait();
            try
            {
                _Dao.UpdateEndTimeStampIfNewer(timestamp);
            }
            finally
            {
                AccessSemaphore.Release();
            }
        }

        #endregion
    }
    #endregion

}
