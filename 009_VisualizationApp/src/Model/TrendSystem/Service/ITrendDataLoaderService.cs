using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using Common;
using Common.Data;
using Visualization.App.Model.TrendSystem.Service.Callbacks;
using Visualization.App.Model.TrendSystem.Service.Subscription;
using Visualization.App.Model.TrendSystem.Source;

namespace Visualization.App.Model.TrendSystem.Service
{
    internal enum TrendServiceState
    {
        Paused,
        Playing
    }

    /// <summary>
    /// Receives the loaded trend data and the state of a <see cref="ITrendDataLoaderService"/>.
    /// </summary>
    internal interface ITrendUpdatesObserver
    {
        void OnTrendData(TrendDataEventArgs trendDataEventArgs);

        void OnTrendLoadingStateChanged(LoadingEventArgs loadingEventArgs);

        void OnTrendStateChanged(TrendServiceStateChangedEventArgs stateChangedEventArgs);
    }

    /// <summary>
    /// Loads the subscribed trend lines of its sources for the visible range on a thread of its
    /// own and hands them to its observer.
    /// </summary>
    internal interface ITrendDataLoaderService : IDisposable
    {
        TimeStampRange AvailableRange { get; }

        TrendServiceState State { get; }

        DataSourceType SourceTypesOfInterest { get; }

        void SetObserver(ITrendUpdatesObserver observer);

        void UpdateSubscription(TrendSubscriptionChangeInfo changeInfo);

        IImmutableDictionary<string, IReadOnlyList<string>> GetCurrentSubscription();

        void Resume();

        void Pause();

        void AddAvailableSource(ITrendDataSource source);

        void RemoveAvailableSource(ITrendDataSource source);

        void RequestData(TimeStampRange visibleRange);

        void RequestStatistics();

        void SetServiceThreadPriority(ThreadPriority priority);
    }
}
