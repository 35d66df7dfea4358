namespace Visualization.App.ViewModel.SubContent.Caching
{
    using System;
    using System.Threading;
    using Common.Timer;
    using Logging;
    using Visualization.App.ViewModel.SubContent.Components;
    using Visualization.App.ViewModel.SubContent.Configuration;
    using Visualization.App.ViewModel.SubContent.Diagnosis;
    using Visualization.App.ViewModel.SubContent.Home;
    using Visualization.App.ViewModel.SubContent.ManualOperation;
    using Visualization.App.ViewModel.SubContent.TrendSystem;

    /// <summary>
    /// Caches instances of the application's sub-content view models and provides functionality to
    /// access instances from the outside.
    /// </summary>
    internal sealed class SubContentViewModelCacheManager : IDisposable
    {
        /// <summary>
        /// 120 * 1000 ms is 2 minutes, used for every sub-content except trends.
        /// </summary>
        private const int CACHE_TIME_DEFAULT = 120 * 1000;
        /// <summary>
        /// 15 * 60 * 1000 ms is 900000 ms, which is 15 minutes for the trend sub-content.
        /// </summary>
        private const int CACHE_TIME_TREND_SYSTEM_VIEW_MODEL = 15 * 60 * 1000;

        private readonly CacheObject<HomeSubContentViewModel> _HomeSubContentCacheObject;
        private readonly CacheObject<TrendSystemSubContentViewModel> _TrendSubContentCacheObject;
        private readonly CacheObject<ComponentsSubContentViewModel> _ComponentsSubContentCacheObject;
        private readonly CacheObject<DiagnosisSubContentViewModel> _DiagnosisSubContentCacheObject;
        private readonly CacheObject<ManualOperationSubContentViewModel> _ManualOperationSubContentCacheObject;
        private readonly CacheObject<ConfigurationSubContentViewModel> _ConfigurationSubContentCacheObject;

        private ICacheExpiredCallback _Callback;
        private bool _IsDisposed;

        public SubContentViewModelCacheManager(ICacheExpiredCallback callback)
        {
            // Expired and invalidated entries are always reported through this callback, so one is
            // required.
            _Callback = callback ?? throw new ArgumentNullException(nameof(callback), "You need to provide a cache expired callback!");
            _HomeSubContentCacheObject = new CacheObject<HomeSubContentViewModel>();
            _TrendSubContentCacheObject = new CacheObject<TrendSystemSubContentViewModel>();
            _ComponentsSubContentCacheObject = new CacheObject<ComponentsSubContentViewModel>();
            _DiagnosisSubContentCacheObject = new CacheObject<DiagnosisSubContentViewModel>();
            _ManualOperationSubContentCacheObject = new CacheObject<ManualOperationSubContentViewModel>();
            _ConfigurationSubContentCacheObject = new CacheObject<ConfigurationSubContentViewModel>();
        }

        /// <summary>
        /// Inserts or updates a cached instance with the given <paramref name="subContentViewModel"/> as the new value.
        ///
        /// Cached values will be invalidated after a pre-defined time has passed (see <see cref="CACHE_TIME_DEFAULT"/>).
        /// </summary>
        /// <param name="subContentViewModel">The sub-content view model to cache (see remarks).</param>
        /// <param name="doKeepAlive">
        /// Whether to keep this item alive (i.e. never invalidate) or not.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// Thrown when <paramref name="subContentViewModel"/> is <c>null</c>.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// Thrown when <paramref name="subContentViewModel"/> is of an unsupported type.
        /// </exception>
        /// <remarks>
        /// Supported view model types for caching:
        /// <list type="number">
        /// <item><description><see cref="HomeSubContentViewModel"/></description></item>
        /// <item><description><see cref="TrendSystemSubContentViewModel"/></description></item>
        /// <item><description><see cref="ManualOperationSubContentViewModel"/></description></item>
        /// <item><description><see cref="ComponentsSubContentViewModel"/></description></item>
        /// <item><description><see cref="DiagnosisSubContentViewModel"/></description></item>
        /// <item><description><see cref="ConfigurationSubContentViewModel"/></description></item>
        /// </list>
        /// </remarks>
        // ReSharper disable once SuggestBaseTypeForParameter
        public void UpsertCachedInstance(TabSubContentViewModel subContentViewModel, bool doKeepAlive)
        {
            if (subContentViewModel == null)
            {
                throw new ArgumentNullException(nameof(subContentViewModel));
            }

            // Each supported type has exactly one slot, so caching a second instance of the same
            // type replaces the first.
            switch (subContentViewModel)
            {
                case HomeSubContentViewModel viewModel:
                    UpsertCachedInstance(_HomeSubContentCacheObject, viewModel, CACHE_TIME_DEFAULT, doKeepAlive);
                    break;

                case TrendSystemSubContentViewModel viewModel:
                    // Trend entries use the longer 15-minute lifetime; all other types use 2
                    // minutes.
                    UpsertCachedInstance(_TrendSubContentCacheObject, viewModel, CACHE_TIME_TREND_SYSTEM_VIEW_MODEL, doKeepAlive);
                    break;

                case ManualOperationSubContentViewModel viewModel:
                    UpsertCachedInstance(_ManualOperationSubContentCacheObject, viewModel, CACHE_TIME_DEFAULT, doKeepAlive);
                    break;

                case ComponentsSubContentViewModel viewModel:
                    UpsertCachedInstance(_ComponentsSubContentCacheObject, viewModel, CACHE_TIME_DEFAULT, doKeepAlive);
                    break;

                case DiagnosisSubContentViewModel viewModel:
                    UpsertCachedInstance(_DiagnosisSubContentCacheObject, viewModel, CACHE_TIME_DEFAULT, doKeepAlive);
                    break;

                case ConfigurationSubContentViewModel viewModel:
                    UpsertCachedInstance(_ConfigurationSubContentCacheObject, viewModel, CACHE_TIME_DEFAULT, doKeepAlive);
                    break;

                // Any other TabSubContentViewModel type has no slot and is rejected.
                default:
                    throw new ArgumentException("The view model type " + subContentViewModel.GetType().Name + " is not supported.");
            }
        }

        /// <summary>
        /// Attempts to retrieve an instance of <see cref="HomeSubContentViewModel"/>, if there is any available cached instance.
        /// </summary>
        /// <param name="viewModel">The view model that will get the value for, if available. Otherwise, the value will be null.</param>
        /// <returns>Returns true if a cache entry was found and returned; false otherwise.</returns>
        public bool TryGetCachedInstanceAndDisableTimer(out HomeSubContentViewModel viewModel)
        {
            return TryGetCachedInstanceAndDisableTimer(_HomeSubContentCacheObject, out viewModel);
        }

        /// <summary>
        /// Attempts to retrieve an instance of <see cref="TrendSystemSubContentViewModel"/>, if there is any available cached instance.
        /// </summary>
        /// <param name="viewModel">The view model that will get the value for, if available. Otherwise, the value will be null.</param>
        /// <returns>Returns true if a cache entry was found and returned; false otherwise.</returns>
        public bool TryGetCachedInstanceAndDisableTimer(out TrendSystemSubContentViewModel viewModel)
        {
            return TryGetCachedInstanceAndDisableTimer(_TrendSubContentCacheObject, out viewModel);
        }

        /// <summary>
        /// Attempts to retrieve an instance of <see cref="ComponentsSubContentViewModel"/>, if there is any available cached instance.
        /// </summary>
        /// <param name="viewModel">The view model that will get the value for, if available. Otherwise, the value will be null.</param>
        /// <returns>Returns true if a cache entry was found and returned; false otherwise.</returns>
        public bool TryGetCachedInstanceAndDisableTimer(out ComponentsSubContentViewModel viewModel)
        {
            return TryGetCachedInstanceAndDisableTimer(_ComponentsSubContentCacheObject, out viewModel);
        }

        /// <summary>
        /// Attempts to retrieve an instance of <see cref="DiagnosisSubContentViewModel"/>, if there is any available cached instance.
        /// </summary>
        /// <param name="viewModel">The view model that will get the value for, if available. Otherwise, the value will be null.</param>
        /// <returns>Returns true if a cache entry was found and returned; false otherwise.</returns>
        public bool TryGetCachedInstanceAndDisableTimer(out DiagnosisSubContentViewModel viewModel)
        {
            return TryGetCachedInstanceAndDisableTimer(_DiagnosisSubContentCacheObject, out viewModel);
        }

        /// <summary>
        /// Attempts to retrieve an instance of <see cref="ManualOperationSubContentViewModel"/>, if there is any available cached instance.
        /// </summary>
        /// <param name="viewModel">The view model that will get the value for, if available. Otherwise, the value will be null.</param>
        /// <returns>Returns true if a cache entry was found and returned; false otherwise.</returns>
        public bool TryGetCachedInstanceAndDisableTimer(out ManualOperationSubContentViewModel viewModel)
        {
            return TryGetCachedInstanceAndDisableTimer(_ManualOperationSubContentCacheObject, out viewModel);
        }

        /// <summary>
        /// Attempts to retrieve an instance of <see cref="ConfigurationSubContentViewModel"/>, if there is any available cached instance.
        /// </summary>
        /// <param name="viewModel">The view model that will get the value for, if available. Otherwise, the value will be null.</param>
        /// <returns>Returns true if a cache entry was found and returned; false otherwise.</returns>
        public bool TryGetCachedInstanceAndDisableTimer(out ConfigurationSubContentViewModel viewModel)
        {
            return TryGetCachedInstanceAndDisableTimer(_ConfigurationSubContentCacheObject, out viewModel);
        }

        /// <summary>
        /// Invalidates and removes all cached instances (e.g. for layout changed).
        /// </summary>
        public void InvalidateCaches()
        {
            // Every slot is cleared and each stored view model is reported through the callback,
            // including kept-alive entries.
            DisposeCacheItem(_HomeSubContentCacheObject);
            DisposeCacheItem(_TrendSubContentCacheObject);
            DisposeCacheItem(_ComponentsSubContentCacheObject);
            DisposeCacheItem(_DiagnosisSubContentCacheObject);
            DisposeCacheItem(_ManualOperationSubContentCacheObject);
            DisposeCacheItem(_ConfigurationSubContentCacheObject);
        }

        private bool TryGetCachedInstanceAndDisableTimer<T>(CacheObject<T> cacheObject, out T viewModel) where T : TabSubContentViewModel
        {
            if (_IsDisposed || cacheObject == null)
            {
                viewModel = default;
                return false;
            }

            lock (cacheObject.SyncRoot)
            {
                // Taking the instance out stops its expiry but leaves it stored, so a later upsert
                // or InvalidateCaches still sees and releases the same reference.
                viewModel = cacheObject.ViewModel;

                // Removing the timer means a handed-out instance can no longer expire while it is
                // on screen; it only expires again after it is upserted with doKeepAlive false.
                if (cacheObject.Timer != null)
                {
                    cacheObject.Timer.Elapsed -= CacheExpiredTimerCallback;

                    cacheObject.Timer.Stop();
                    cacheObject.Timer.Dispose();
                    cacheObject.Timer = null;
                }
            }

            // An empty slot yields false with viewModel null, and also returns false after
            // Dispose.
            return viewModel != null;
        }

        /// <summary>
        /// Inserts or updates the cache of the given <paramref name="cacheObject"/> with the new <paramref name="viewModel"/>.
        ///
        /// Cached values will be invalidated after the provided <paramref name="keepAliveTimeMs"/> time (in milliseconds) has passed.
        /// </summary>
        // ReSharper disable once SuggestBaseTypeForParameter
        /// <param name="doKeepAlive">
        /// Whether to keep this item alive (i.e. never invalidate) or not.
        /// </param>
        private void UpsertCachedInstance<T>(CacheObject<T> cacheObject, T viewModel, int keepAliveTimeMs, bool doKeepAlive) where T : TabSubContentViewModel
        {
            // After Dispose upserts are ignored silently, so the view model passed in is neither
            // cached nor reported.
            if (_IsDisposed)
            {
                return;
            }

            lock (cacheObject.SyncRoot)
            {
                // The new value replaces the old one without reporting the old one through the
                // callback, so a different instance stored here is not released by this class.
                cacheObject.ViewModel = viewModel;
                cacheObject.DoKeepAlive = doKeepAlive;

                // When the entry already has a timer and the new state is either kept alive or
                // empty, the timer is dropped and the method ends here, so no new countdown
                // starts.
                if (cacheObject.Timer != null)
                {
                    //// We delete the old instance timer if any of the following conditions are true:
                    ////   - We now want to keep this instance alive (so no need for "timeouting" checks).
                    ////   - The given view model is "null".
                    if (doKeepAlive || viewModel == null)
                    {
                        cacheObject.Timer.Elapsed -= CacheExpiredTimerCallback;

                        cacheObject.Timer.Stop();
                        cacheObject.Timer.Dispose();
                        cacheObject.Timer = null;
                        return;
                    }
                }

                // A null view model never gets a timer, since there would be nothing to expire.
                if (!doKeepAlive && viewModel != null)
                {
                    cacheObject.Timer ??= new TimerWithArgument(cacheObject);
                    // The same timer object is reused when one already exists, so a repeated
                    // upsert of a non-kept-alive entry restarts its countdown rather than creating
                    // a second timer.
                    cacheObject.Timer.Elapsed -= CacheExpiredTimerCallback;
                    cacheObject.Timer.Elapsed += CacheExpiredTimerCallback;

                    // The second argument is an infinite period, so the timer fires once after
                    // keepAliveTimeMs and is not repeated; a failed start is only logged and
                    // leaves the entry cached without expiry.
                    if (!cacheObject.Timer.StartOrUpdate(TimeSpan.FromMilliseconds(keepAliveTimeMs), Timeout.InfiniteTimeSpan))
                    {
                        Logger.Default().Fatal($"Failed to update {nameof(SubContentViewModelCacheManager)} clean-up timer! keepAliveTimeMs={keepAliveTimeMs}");
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the timer's thread, not the UI thread; the timer's argument is the cache entry
        /// it was created for.
        /// </summary>
        private void CacheExpiredTimerCallback(object sender, object e)
        {
            if (_IsDisposed)
            {
                return;
            }

            // Any argument that is not an entry is only logged, so expiry is skipped for it.
            if (e is ICacheObject cacheObject)
            {
                CacheExpiredTimerCallbackLogic(cacheObject);
            }
            else
            {
                Logger.Default().Error($"[{nameof(CacheExpiredTimerCallback)}] Not implemented for type '" + e?.GetType().Name + "'");
            }
        }

        private void CacheExpiredTimerCallbackLogic(ICacheObject cacheObject)
        {
            TabSubContentViewModel viewModel;

            lock (cacheObject.SyncRoot)
            {
                // The timer is torn down first so it cannot fire again for this entry, whichever
                // branch returns below.
                if (cacheObject.Timer != null)
                {
                    cacheObject.Timer.Elapsed -= CacheExpiredTimerCallback;

                    cacheObject.Timer.Stop();
                    cacheObject.Timer.Dispose();
                    cacheObject.Timer = null;
                }

                // An upsert with doKeepAlive after the timer was started may race with the timer
                // firing; checking the flag under the lock lets the later keep-alive request win.
                if (cacheObject.DoKeepAlive)
                {
                    return;
                }

                // Only reached for entries that are not kept alive; a kept-alive entry whose timer
                // still fired is left in place untouched.
                viewModel = cacheObject.ViewModel;

                if (viewModel == null)
                {
                    return;
                }

                Logger.Default().Debug($"[{nameof(CacheExpiredTimerCallback)}] Sub-content view model ({viewModel.GetType().Name}) is outdated. Cleaning up cache.");
                cacheObject.ViewModel = null;
            }

            // The callback is null only after Dispose; the entry has already been emptied, so the
            // instance is not reported.
            if (_Callback == null)
            {
                Logger.Default().Warn($"[{nameof(CacheExpiredTimerCallback)}] Callback was null.");
                return;
            }

            // The callback runs outside the lock so the receiver can release the view model
            // without holding SyncRoot; by then the entry is already cleared, so a concurrent
            // lookup cannot hand out the instance being released.
            _Callback.OnSubContentViewModelCacheExpired(viewModel);
        }

        public void Dispose()
        {
            if (_IsDisposed)
            {
                return;
            }

            // The flag is set before clearing so timer callbacks and upserts running meanwhile
            // return early instead of re-filling the cache.
            _IsDisposed = true;

            InvalidateCaches();

            // Cleared after InvalidateCaches so the entries removed there are still reported
            // through the callback.
            _Callback = null;
        }

        private void DisposeCacheItem<T>(CacheObject<T> cacheObject) where T : TabSubContentViewModel
        {
            if (cacheObject == null)
            {
                return;
            }

            T viewModel = null;

            lock (cacheObject.SyncRoot)
            {
                // Clearing the keep-alive flag makes a later timer callback for this entry treat
                // it as expired rather than skipping it.
                cacheObject.DoKeepAlive = false;

                if (cacheObject.Timer != null)
                {
                    cacheObject.Timer.Elapsed -= CacheExpiredTimerCallback;

                    cacheObject.Timer.Stop();
                    cacheObject.Timer.Dispose();
                    cacheObject.Timer = null;
                }

                // The view model is taken out under the lock and reported afterwards, so each
                // cached instance is reported at most once even if a timer fires at the same
                // moment.
                if (cacheObject.ViewModel != null)
                {
                    viewModel = cacheObject.ViewModel;
                    cacheObject.ViewModel = null;
                }
            }

            if (viewModel != null)
            {
                // After Dispose the callback is null, so entries cleared at that point are not
                // reported.
                _Callback?.OnSubContentViewModelCacheExpired(viewModel);
            }
        }
    }
}
