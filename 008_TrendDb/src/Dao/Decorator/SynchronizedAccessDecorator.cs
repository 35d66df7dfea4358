/*
 * Wraps a trend store so that its calls are serialized on one shared lock object, with the lock
 * switched off while size-limit handling runs. The instance registers with the size-limit handler
 * collection; the enter handler clears DoSynchronize and the exit handler sets it again. Each
 * method reads that flag when it starts and takes either the locked or the direct path. The
 * read-only base class covers queries and disposal, and the sealed subclass adds writes, copying
 * caller sequences before taking the lock so that the lock is held only for the store call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Data;
using Trend.Db.Poco;

namespace Trend.Db.Dao.Decorator
{
    /// <summary>
    /// Property reads and the DeleteOnDispose setter pass straight through without the lock; only
    /// the query methods are serialized.
    /// </summary>
    internal class ReadOnlySynchronizedAccessDecorator : IReadOnlyTrendDao, ISizeLimitReachedHandler
    {
        #region Fields

        protected readonly object LockObject;

        private readonly SizeLimitReachedHandlerCollection _SizeHandlerCollection;
        private readonly IReadOnlyTrendDao _Dao;

        /// <summary>
        /// False between the size-limit enter and exit calls; a method that has already read it
        /// keeps its chosen path even if the flag changes afterwards.
        /// </summary>
        protected bool DoSynchronize;
        private bool _IsDisposed;
        #endregion

        //Constructors

        public ReadOnlySynchronizedAccessDecorator(IReadOnlyTrendDao dao, SizeLimitReachedHandlerCollection sizeHandlerCollection)
        {
            DoSynchronize = true;
            _Dao = dao ?? throw new ArgumentNullException(nameof(dao));
            LockObject = new object();
            _SizeHandlerCollection = sizeHandlerCollection ?? throw new ArgumentNullException(nameof(sizeHandlerCollection));
            _SizeHandlerCollection.AddHandler(this);
        }

        //Other Methods

        #region IReadOnlyTrendDao Members

        public long StartTimestamp => _Dao.StartTimestamp;

        public long EndTimestamp => _Dao.EndTimestamp;

        public bool DeleteOnDispose
        {
            get => _Dao.DeleteOnDispose;
            set => _Dao.DeleteOnDispose = value;
        }

        public string DatabaseFile => _Dao.DatabaseFile;

        /// <summary>
        /// As an iterator, this reads DoSynchronize and takes the lock only when enumeration
        /// begins, then holds the lock across every yielded entry until the enumeration ends or is
        /// disposed, so a slow consumer blocks all other locked calls.
        /// </summary>
        public IEnumerable<TrendErrorEntry> GetErrorEntries(long startTimestamp, long endTimestamp)
        {
            if(DoSynchronize)
            {
                lock(LockObject)
                {
                    foreach(TrendErrorEntry errorEntry in _Dao.GetErrorEntries(startTimestamp, endTimestamp))
                    {
                        yield return errorEntry;
                    }
                }
            }
            else
            {
                foreach(TrendErrorEntry errorEntry in _Dao.GetErrorEntries(startTimestamp, endTimestamp))
                {
                    yield return errorEntry;
                }
            }
        }

        public IEnumerable<TrendConnectionEvent> GetConnectionEvents(long startTimestamp, long endTimestamp)
        {
            if(DoSynchronize)
            {
                lock(LockObject)
                {
                    foreach(TrendConnectionEvent eventEntry in _Dao.GetConnectionEvents(startTimestamp, endTimestamp))
                    {
                        yield return eventEntry;
                    }
                }
            }
            else
            {
                foreach(TrendConnectionEvent eventEntry in _Dao.GetConnectionEvents(startTimestamp, endTimestamp))
                {
                    yield return eventEntry;
                }
            }
        }

        public TrendDataBlock GetTrendData(long startTimestamp, long endTimestamp, bool includeBefore, bool includeAfter, IReadOnlyList<string> valueIds)
        {
            TrendDataBlock data;
            if(DoSynchronize)
            {
                lock(LockObject)
                {
                    data = _Dao.GetTrendData(startTimestamp, endTimestamp, includeBefore, includeAfter, valueIds);
                }
            }
            else
            {
                return _Dao.GetTrendData(startTimestamp, endTimestamp, includeBefore, includeAfter, valueIds);
            }

            return data;
        }
        #endregion
        #region IDisposable Members

        /// <summary>
        /// Disposes the wrapped store without taking the lock, after removing the handler
        /// registration.
        /// </summary>
        public void Dispose()
        {
            if(_IsDisposed) return;

            _IsDisposed = true;
            _SizeHandlerCollection.RemoveHandler(this);
            _Dao.Dispose();
        }
        #endregion

        #region ISizeLimitReachedHandler Members
        public void OnTrendDaoSizeLimitReachedEnter()
        {
            DoSynchronize = false;
        }

        public void OnTrendDaoSizeLimitReachedExit()
        {
            DoSynchronize = true;
        }

        public void OnTrendDaoSizeLimitReached(TimeStampRange availableRange, IReadOnlyTrendDao instance, Action<DateTime> freeSpaceAction)
        {
            // nothing to do in this implementation
            return;
        }
        #endregion
    }

    /// <summary>
    /// Adds the write operations; each uses the base lock when DoSynchronize is set and calls the
    /// store directly otherwise.
    /// </summary>
    internal sealed class SynchronizedAccessDecorator : ReadOnlySynchronizedAccessDecorator, ITrendDao
    {
        //Constants

        private const int INSERT_CACHE_MIN_CAPACITY = 10;
        /// <summary>
        /// Number of consecutive under-used batches needed before the insert cache capacity is
        /// halved.
        /// </summary>
        private const int SHRINK_AFTER = 10;

        //Fields

        private readonly ITrendDao _Dao;
        /// <summary>
        /// Reused buffer for AddValueEntries; it is cleared before and after each use, so only its
        /// capacity carries over between calls.
        /// </summary>
        private readonly List<TrendValuesEntry> _InsertCache;
        private readonly object _InsertCacheLock;
        /// <summary>
        /// Counts consecutive batches that used at most half of the cache capacity; any other batch
        /// resets it.
        /// </summary>
        private int _ShrinkCounter;

        //Constructors

        public SynchronizedAccessDecorator(ITrendDao dao, SizeLimitReachedHandlerCollection sizeHandlerCollection) : base(dao, sizeHandlerCollection)
        {
            _Dao = dao ?? throw new ArgumentNullException(nameof(dao));
            _InsertCache = new List<TrendValuesEntry>(INSERT_CACHE_MIN_CAPACITY);
            _InsertCacheLock = new object();
        }

        //Functional methods

        #region ITrendDao Members

        public void EnsureIndex()
        {
            if(DoSynchronize)
            {
                lock(LockObject)
                {
                    _Dao.EnsureIndex();
                }
            }
            else
            {
                _Dao.EnsureIndex();
            }
        }

        public bool UpdateSizeLimit(long sizeInMb)
        {
            bool success;
            if(DoSynchronize)
            {
                lock(LockObject)
                {
                    success = _Dao.UpdateSizeLimit(sizeInMb);
                }

            }
            else
            {
                return _Dao.UpdateSizeLimit(sizeInMb);
            }

            return success;
        }

        public void EnsureIdMapping(IEnumerable<string> ids)
        {
            if(DoSynchronize)
            {
                // The caller's sequence is copied before the lock, so enumerating it does not run
                // while other callers wait; null is passed on as null.
                List<String> copy = ids != null ? ids.ToList() : null;
                lock(LockObject)
                {
                    _Dao.EnsureIdMapping(copy);
                }
            }
            else
            {
                _Dao.EnsureIdMapping(ids);
            }
        }

        public void AddBoilerErrorEntry(TrendErrorEntry errorEntry)
        {
            if(DoSynchronize)
            {
                lock(LockObject)
                {
                    _Dao.AddBoilerErrorEntry(errorEntry);
                }
            }
            else
            {
                _Dao.AddBoilerErrorEntry(errorEntry);
            }
        }

        public void AddConnectionEventEntry(TrendConnectionEvent eventEntry)
        {
            if(DoSynchronize)
            {
                lock(LockObject)
                {
                    _Dao.AddConnectionEventEntry(eventEntry);
                }
            }
            else
            {
                _Dao.AddConnectionEventEntry(eventEntry);
            }
        }

        public void AddValueEntries(IEnumerable<TrendValuesEntry> entries)
        {
            if(!DoSynchronize)
            {
                _Dao.AddValueEntries(entries);
                return;
            }

            // The cache lock serializes callers of this method around the shared buffer, and the
            // caller's entries are copied into it before the store lock is taken, so the store
            // lock covers only the store call.
            lock(_InsertCacheLock)
            {
                _InsertCache.Clear();
                if(entries != null) _InsertCache.AddRange(entries);
                lock(LockObject)
                {
                    _Dao.AddValueEntries(_InsertCache);
                }

                int usedCount = _InsertCache.Count;
                int capacity = _InsertCache.Capacity;
                _InsertCache.Clear();

                // Example: with capacity 1000, ten calls in a row with 300 entries each (more than
                // 10 and at most 500) set the capacity to 500; a call with 10 or fewer entries, or
                // with more than half the capacity, resets the count.
                if(usedCount > INSERT_CACHE_MIN_CAPACITY && usedCount <= capacity * 0.5)
                {
                    _ShrinkCounter++;
                    if(_ShrinkCounter >= SHRINK_AFTER)
                    {
                        _ShrinkCounter = 0;
                        // Halving rounds up: capacity 45 becomes (int)(22.5 + 0.5) = 23.
                        _InsertCache.Capacity = (int)((capacity * 0.5) + 0.5);
                    }
                }
                else
                {
                    _ShrinkCounter = 0;
                }
            }
        }

        public void FlushCache()
        {
            if(DoSynchronize)
            {
                lock(LockObject)
                {
                    _Dao.FlushCache();
                }
            }
            else
            {
                _Dao.FlushCache();
            }
        }

        public void BulkImportEntries(IEnumerable<TrendValuesEntry> entries, bool last = false)
        {
            if(DoSynchronize)
            {
                lock(LockObject)
                {
                    _Dao.BulkImportEntries(entries, last);
                }
            }
            else
            {
                _Dao.BulkImportEntries(entries, last);
            }
        }

        public void UpdateEndTimeStampIfNewer(DateTime timestamp)
        {
            if(DoSynchronize)
            {
                lock(LockObject)
                {
                    _Dao.UpdateEndTimeStampIfNewer(timestamp);
                }
            }
            else
            {
                _Dao.UpdateEndTimeStampIfNewer(timestamp);
            }
        }
        #endregion
    }

}
