using Common.Data;
using System;
using System.Collections.Generic;

namespace Trend.Db.Dao.Decorator
{
    #region SizeLimitReachedHandlerCollection

    /// <summary>
    /// Fans the size-limit notifications out to every registered handler, in registration order.
    /// </summary>
    internal sealed class SizeLimitReachedHandlerCollection : ISizeLimitReachedHandler
    {
        #region Fields

        private readonly List<ISizeLimitReachedHandler> _Handlers = new List<ISizeLimitReachedHandler>(3);
        private readonly object _HandlersLock = new object();

        #endregion

        //Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="SizeLimitReachedHandlerCollection"/>.
        /// </summary>
        public SizeLimitReachedHandlerCollection()
        {
        }

        //Other Methods

        /// <summary>
        /// Adds the specified <see cref="ISizeLimitReachedHandler"/> implementation to the collection.
        /// </summary>
        /// <param name="handler">the handler implementation that should be invoked when the size limit is reached.</param>
        /// <exception cref="ArgumentNullException"><paramref name="handler"/> is null.</exception>
        public void AddHandler(ISizeLimitReachedHandler handler)
        {
            if(handler == null) throw new ArgumentNullException(nameof(handler));

            lock(_HandlersLock)
            {
                _Handlers.Add(handler);
            }
        }

        /// <summary>
        /// Removes the specified <see cref="ISizeLimitReachedHandler"/> implementation from the collection.
        /// </summary>
        /// <param name="handler">the handler implementation that should be removed from collection.</param>
        public bool RemoveHandler(ISizeLimitReachedHandler handler)
        {
            // A null handler is never in the list, so it returns false instead of throwing.
            if(handler == null) return false;

            lock(_HandlersLock)
            {
                return _Handlers.Remove(handler);
            }
        }

        #region ISizeLimitReachedHandler Members

        /// <summary>
        /// Handlers are called while holding the list lock, so a handler that adds or removes
        /// itself from inside a callback on another thread blocks until the loop ends.
        /// </summary>
        public void OnTrendDaoSizeLimitReachedEnter()
        {
            lock(_HandlersLock)
            {
                for(int index = 0; index < _Handlers.Count; index++)
                {
                    _Handlers[index].OnTrendDaoSizeLimitReachedEnter();
                }
            }
        }

        public void OnTrendDaoSizeLimitReached(TimeStampRange availableRange, IReadOnlyTrendDao instance, Action<DateTime> freeSpaceAction)
        {
            lock(_HandlersLock)
            {
                for(int index = 0; index < _Handlers.Count; index++)
                {
                    _Handlers[index].OnTrendDaoSizeLimitReached(availableRange, instance, freeSpaceAction);
                }
            }
        }

        public void OnTrendDaoSizeLimitReachedExit()
        {
            lock(_HandlersLock)
            {
                for(int index = 0; index < _Handlers.Count; index++)
                {
                    _Handlers[index].OnTrendDaoSizeLimitReachedExit();
                }
            }
        }
        #endregion
    }
    #endregion
}
