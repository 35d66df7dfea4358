/*
 * Keeps one trend statistic tab's list of trend line view models in step with the trend lines
 * available per source and the tab's stored line configurations. It exposes that list through one
 * observable collection and three filtered or grouped collection views, and it keeps search
 * filtering, the tri-state "all selected" flag and tracker-position statistics up to date.
 * OnCreateAsync subscribes to configuration model events and builds the views. OnResumeAsync
 * rebuilds dirty view models, hooks highlight events, sets up the multi-source subject and
 * requests statistics. OnSuspendAsync undoes the hooks and arms a one-shot timer that later drops
 * all view models, and OnDestroyAsync tears everything down. Background threads and the UI thread
 * share the view model dictionary, the collection and the available values, and each has its own
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Threading;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using Common.Rx;
using Common.Util;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using Logging;
using Visualization.App.Model.TrendSystem;
using Visualization.App.Model.TrendSystem.Config.Events;
using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.Model.TrendSystem.Service;
using Visualization.App.Model.TrendSystem.Service.Data;
using Visualization.App.ViewModel.Dialog.TrendSystem;
using Visualization.App.ViewModel.SubContent.TrendSystem.OxyPlot;

namespace Visualization.App.ViewModel.SubContent.TrendSystem
{
  #nullable enable
  /// <summary>
  /// Created once per tab ID; the lifecycle methods decide when its view models are built, kept or
  /// dropped.
  /// </summary>
  internal sealed class TrendStatisticTabViewModel : BaseViewModel, IDisposable, IExtendedLifecycleViewModel
  {
    /// <summary>
    /// Supplies tab info, line configurations and change events, and receives renames,
    /// duplications, removals, selection changes and multi-source toggles.
    /// </summary>
    private readonly TrendTabsConfigurationModel _ConfigurationModel;

    /// <summary>
    /// RequestStatistics is called on each resume and at the end of each rebuild, so statistics are
    /// recomputed for the current set of lines.
    /// </summary>
    private readonly ITrendDataLoaderService _DataLoaderService;

    /// <summary>
    /// Tab info looked up once in the constructor; IsMultiSourceEnabled reads and writes its flag
    /// directly.
    /// </summary>
    private readonly TrendTabInfo _Configuration;
    
    /// <summary>
    /// Shared source of all three collection views; it is only mutated inside a UI-thread dispatch,
    /// so bindings see changes on the dispatcher thread.
    /// </summary>
    private readonly RangedObservableCollection<TrendlineViewModel> _Trendlines = new ();

    /// <summary>
    /// Keyed by CombinedId ("sourceId:valueId", matching the keys built in
    /// GetOrCreateTrendLineViewModels); every read and write happens under
    /// _TrendlineViewModelsDictionaryLock.
    /// </summary>
    private readonly Dictionary<string, TrendlineViewModel> _TrendlineViewModelsDictionary;

    /// <summary>
    /// Last value passed to UpdateAvailableValuesAsync; it is null until the first call, a case
    /// GetAvailableValuesOfInterest handles.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlyList<ITrendLine>> _AvailableValuesPerSource;

    private readonly object _TrendlineViewModelsDictionaryLock = new object();

    /// <summary>
    /// Held around each dispatch that changes _Trendlines, so that concurrent clear and replace
    /// requests are queued one after the other.
    /// </summary>
    private readonly object _TrendlinesLock = new object();

    // cached under the assumption that this list is not likely to change too often
    // so we don't have to rebuild the list of trend line view models.
    private readonly object _AvailableValuesPerSourceLock = new object();

    /// <summary>
    /// Exists only between resume and suspend; while it is null, toggling IsMultiSourceEnabled does
    /// not reach OnMultiSourceEnabledChanged.
    /// </summary>
    private Subject<bool>? _ToggleMultiSourceEnabledSubject;
    
    private IDisposable? _ToggleMultiSourceSubscription;

    /// <summary>
    /// True between a completed resume and the next suspend; it makes repeated resume/suspend calls
    /// no-ops and decides whether new available values are rebuilt at once or simply cleared.
    /// </summary>
    private bool _IsResuming;

    private bool _IsDisposed;

    /// <summary>
    /// Starts true so the first resume builds the view models; UpdateAvailableValuesAsync and the
    /// suspend cleanup timer set it again.
    /// </summary>
    private bool _IsDirty = true;

    /// <summary>
    /// Lets OnResumeAsync run OnCreateAsync lazily when a tab is resumed before it was created.
    /// </summary>
    private bool _IsCreated;

    private ITrendLineHighlighter? _LineHighlighter;

    /// <summary>
    /// One-shot timer armed on suspend; resume and destroy stop and dispose it before it can clear
    /// the lines.
    /// </summary>
    private Timer? _CleanupTimer;

    /// <summary>
    /// Stored in normalized form (uppercased, separators removed); it lets a repeated filter be
    /// skipped and is applied to newly created view models.
    /// </summary>
    private string _LastUsedFilterTerm = string.Empty;

    /// <summary>
    /// Throws ArgumentNullException for a missing service or configuration model, and
    /// KeyNotFoundException when the model has no tab info for tabId; highlighter may be null.
    /// </summary>
    public TrendStatisticTabViewModel(
      ITrendLineHighlighter? highlighter,
      INavigationController navigationController,
      IBusyController busyController,
      TrendTabsConfigurationModel configurationModel,
      int tabId,
      ITrendDataLoaderService trendDataLoaderService)
      : base(
        SimpleIoc.Default.GetInstance<IDialogController>(),
        navigationController,
        busyController)
    {
      _DataLoaderService = trendDataLoaderService ?? throw new ArgumentNullException(nameof(trendDataLoaderService));
      _ConfigurationModel = configurationModel ?? throw new ArgumentNullException(nameof(configurationModel));
      _LineHighlighter = highlighter;

      TabId = tabId;
      _Configuration = _ConfigurationModel.GetTabInfo(TabId)
                       ?? throw new KeyNotFoundException("The configuration for this tab was not found!");
      _TrendlineViewModelsDictionary = new Dictionary<string, TrendlineViewModel>();
    }
    
    #region IExtendedLifecycleViewModel impl

    /// <summary>
    /// Order matters: stop cleanup, ensure creation, mark resumed, rebuild if dirty, rehook
    /// highlight handlers, create the subject, then request statistics.
    /// </summary>
    public override async Task OnResumeAsync()
    {
      if (_IsResuming)
      {
        return;
      }

      // stop cleanup timer (if necessary)
      _CleanupTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
      _CleanupTimer?.SafeDispose();
      _CleanupTimer = null;

      if (!_IsCreated)
      {
        await OnCreateAsync()
          .ConfigureAwait(false);
      }
      
      _IsResuming = true;
      
      LogOnResume();

      // When not dirty, the view models kept from before the suspend are reused unchanged.
      if (_IsDirty)
      {
        await RebuildTrendLineViewModelsCollectionAsync(CancellationToken.None)
          .ConfigureAwait(false);

        _IsDirty = false;
      }

      lock (_TrendlineViewModelsDictionaryLock)
      {
        foreach ((_, var trendlineViewModel) in _TrendlineViewModelsDictionary)
        {
          // Removing before adding leaves exactly one handler, since view models newly created
          // during a rebuild already got the handler attached in GetOrCreateTrendLineViewModels.
          trendlineViewModel.OnTrendLineHighlightingRequested -= OnTrendLineHighlightingRequested;
          trendlineViewModel.OnTrendLineHighlightingRequested += OnTrendLineHighlightingRequested;
        }
      }
      
      // A fresh subject and subscription are created on every resume because suspend disposes
      // them.
      SetupReactiveSubjects();
      
      // and now kick off its associated trend statistic calculation loop
      // WARNING: Will also set the _IsDirty flag accordingly to execute a new evaluation
      // of the trend line values!
      _DataLoaderService.RequestStatistics();
    }

    /// <summary>
    /// Mirrors OnResumeAsync: it drops the subject and highlight hooks but keeps the view models
    /// until the cleanup timer fires.
    /// </summary>
    public override Task OnSuspendAsync()
    {
      if (!_IsResuming)
      {
        return Task.CompletedTask;
      }
      
      _IsResuming = false;
    
      LogOnSuspend();

      DisposeReactiveSubjects();
      
      lock (_TrendlineViewModelsDictionaryLock)
      {
        foreach ((_, var trendlineViewModel) in _TrendlineViewModelsDictionary)
        {
          trendlineViewModel.OnTrendLineHighlightingRequested -= OnTrendLineHighlightingRequested;
        }
      }
      
      // Runs on a thread pool thread once after CLEANUP_IN_SUSPEND_AFTER_SECONDS; marking dirty
      // makes the next resume rebuild what ClearTrendlines drops.
      _CleanupTimer = new Timer(_ =>
        {
          _IsDirty = true;

          ClearTrendlines();
          
          // stop cleanup timer (if necessary)
          _CleanupTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
          _CleanupTimer?.SafeDispose();
          _CleanupTimer = null;
        },
        state: null,
        // about 20 minutes
        dueTime: TimeSpan.FromSeconds(CLEANUP_IN_SUSPEND_AFTER_SECONDS),
        // run this cleanup only *once* (next timeout would be infinite)
        period: Timeout.InfiniteTimeSpan);

      return Task.CompletedTask;
    }

    #endregion

    /// <summary>
    /// Builds the collection views before anything can read the view properties, and subscribes to
    /// model events that are filtered by tab ID and primary source in the handlers.
    /// </summary>
    public Task OnCreateAsync()
    {
      _IsCreated = true;

      SetupCollectionViews();
      
      TabName = _Configuration.TabName;
      
      _ConfigurationModel.OnTrendTabRenamed += ConfigurationModelOnTrendTabRenamed;
      _ConfigurationModel.OnTrendLineConfigurationChanged += ConfigurationModelOnTrendLineConfigurationChanged;
      _ConfigurationModel.OnTrendLineConfigurationRangeChanged += ConfigurationModelOnTrendLineConfigurationRangeChanged;

      // explicitly do *not* notify about new data to be loaded here. Doing so will start this view model's
      // data loading process which might not be desired at this point in time.
      
      return Task.CompletedTask;
    }

    /// <summary>
    /// Clears _IsCreated first, so a later resume would run OnCreateAsync again, then stops the
    /// timer, unhooks all events, empties the collections and disposes.
    /// </summary>
    public async Task OnDestroyAsync()
    {
      _IsCreated = false;
      
      // stop cleanup timer (if necessary)
      _CleanupTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
      _CleanupTimer?.SafeDispose();
      _CleanupTimer = null;

      _ConfigurationModel.OnTrendTabRenamed -= ConfigurationModelOnTrendTabRenamed;
      _ConfigurationModel.OnTrendLineConfigurationChanged -= ConfigurationModelOnTrendLineConfigurationChanged;
      _ConfigurationModel.OnTrendLineConfigurationRangeChanged -= ConfigurationModelOnTrendLineConfigurationRangeChanged;
      
      lock (_TrendlineViewModelsDictionaryLock)
      {
        foreach ((_, var trendlineViewModel) in _TrendlineViewModelsDictionary)
        {
          trendlineViewModel.OnTrendLineHighlightingRequested -= OnTrendLineHighlightingRequested;
        }

        // Emptying the dictionary here means later tracker-position and lookup calls find no
        // lines.
        _TrendlineViewModelsDictionary.Clear();
      }

      // force another evaluation loop update on all trend line view models, so they can un-register their
      // subscriptions. NOTE: This has to happen on the UI thread, so the data evaluation can not currently
      // try to dereference any UI instance - and this is why we can not dispose of the trend lines collection
      // on the background thread itself!
      await ExecuteOnUiThreadAsync(
          () =>
          {
            // Filter handlers are detached on the UI thread, where the views were created.
            if (_SelectedTrendlinesCollectionViewSource != null)
            {
              _SelectedTrendlinesCollectionViewSource.Filter -= FilterSelectedTrendlines;
            }

            if (_SelectedAndEnabledTrendlinesCollectionViewSource != null)
            {
              _SelectedAndEnabledTrendlinesCollectionViewSource.Filter -= FilterSelectedAndEnabledTrendlines;
            }
            
            lock (_TrendlinesLock)
            {
              _Trendlines.Clear();
            }
          },
          DispatcherPriority.Normal)
        .ConfigureAwait(false);

      // Dispose only clears the highlighter and subjects; the event unhooking above is done before
      // it.
      Dispose();
    }

    // hold on to the trend line view models dictionary so the UI could get cleaned up (if referenced anywhere).
    // Then, after a certain amount of time has been elapsed, free up resources which are not required anymore

    /// <inheritdoc />
    public void Dispose()
    {
      // Repeated calls return early after the first.
      if (_IsDisposed)
      {
        return;
      }

      _IsDisposed = true;
      
      _LineHighlighter = default;
      
      DisposeReactiveSubjects();
    }

    #region Properties

    private CollectionViewSource? _AvailableTrendlinesCollectionViewSource;
    private CollectionViewSource? _SelectedTrendlinesCollectionViewSource;
    private CollectionViewSource? _SelectedAndEnabledTrendlinesCollectionViewSource;

    /// <summary>
    /// The three views use the null-forgiving operator, so they may only be read after
    /// SetupCollectionViews has run in OnCreateAsync.
    /// </summary>
    public ICollectionView? AvailableTrendlinesView => _AvailableTrendlinesCollectionViewSource!.View;

    public ICollectionView? SelectedTrendlinesView => _SelectedTrendlinesCollectionViewSource!.View;
    
    public ICollectionView? SelectedAndEnabledTrendlinesView => _SelectedAndEnabledTrendlinesCollectionViewSource!.View;

    public RangedObservableCollection<TrendlineViewModel> Trendlines => _Trendlines;

    public int TabId { get; }
    
    private string _BackingFieldTabName = string.Empty;

    /// <summary>
    /// Set from tab info on create, after a stored rename, or from a matching rename event.
    /// </summary>
    public string TabName
    {
      get => _BackingFieldTabName;
      private set
      {
        if (_BackingFieldTabName == value)
        {
          return;
        }
    
        _BackingFieldTabName = value;
        RaisePropertyChanged();
      }
    }
    
    /// <summary>
    /// Tri-state: true if all lines matching the search are selected, false if none are (or no
    /// lines match), null if mixed; UpdateAreAllLinesSelectedFlag computes it.
    /// </summary>
    private bool? _AreAllTrendLinesSelected;

    public bool? AreAllTrendLinesSelected
    {
      get => _AreAllTrendLinesSelected;
      private set
      {
        if (_AreAllTrendLinesSelected == value)
        {
          return;
        }
    
        _AreAllTrendLinesSelected = value;
        RaisePropertyChanged();
      }
    }

    /// <summary>
    /// Persists the flag on the tab info, pushes it into the subject and, on the UI thread, turns
    /// live grouping on or off for the available and selected views; the selected-and-enabled view
    /// has no grouping.
    /// </summary>
    public bool IsMultiSourceEnabled
    {
      get => _Configuration.IsMultiSourceEnabled;
      set
      {
        if (_Configuration.IsMultiSourceEnabled == value)
        {
          return;
        }
    
        _Configuration.IsMultiSourceEnabled = value;
        RaisePropertyChanged();
    
        _ToggleMultiSourceEnabledSubject?.OnNext(value);

        TaskUtilities.FireAndForgetSafeAsync(
          ExecuteOnUiThreadAsync(() =>
            {
              bool isLiveGroupingEnabled = IsMultiSourceEnabled;

              if (_AvailableTrendlinesCollectionViewSource != null)
              {
                _AvailableTrendlinesCollectionViewSource.IsLiveGroupingRequested = isLiveGroupingEnabled;
              }

              if (_SelectedTrendlinesCollectionViewSource != null)
              {
                _SelectedTrendlinesCollectionViewSource.IsLiveGroupingRequested = isLiveGroupingEnabled;
              }
            },
            DispatcherPriority.Normal),
          this);
      }
    }

    #region Commands

    private IAsyncCommand? _OpenTabRenameDialogCommand;
    private IAsyncCommand? _DuplicateTabCommand;
    private IAsyncCommand? _CloseTabCommand;

    private IAsyncCommand? _ToggleSelectAllCommand;
    private IAsyncCommand? _ToggleEnableMultiSourceCommand;

    private bool _BackingFieldIsRebuildingTrendlines;

    public IAsyncCommand? OpenTabRenameDialogCommand
    {
      get
      {
        // Shows the rename dialog and stops unless the result is positive and all fields are
        // valid; TabName changes only after RenameTab reports that the name was stored.
        // ConfigureAwait(true) keeps the continuation on the calling context.
        _OpenTabRenameDialogCommand ??= new AsyncCommand(
          async () =>
          {
            var renameDialogVm = new StatisticTabRenameDialogViewModel(TabName);
            if (await DialogController.ShowDialogAsync(renameDialogVm)
                  .ConfigureAwait(true) != DialogResult.Positive
                || !renameDialogVm.AreAllFieldsValid
                || _ConfigurationModel == null)
            {
              return;
            }

            if (!_ConfigurationModel.RenameTab(TabId, renameDialogVm.TabName))
            {
              Logger.Error("Failed to store new tab name.");
              return;
            }

            TabName = renameDialogVm.TabName;
          },
          errorCallback: this);
        
        return _OpenTabRenameDialogCommand;
      }
    }

    public IAsyncCommand? DuplicateTabCommand
    {
      get
      {
        // The model call runs on the thread pool; a false result is only logged, so the command
        // itself does not fail.
        _DuplicateTabCommand ??= new AsyncCommand(
          async () =>
          {
            await Task.Run(
                () =>
                {
                  if (!_ConfigurationModel.DuplicateTab(TabId))
                  {
                    Logger.Error("Failed to duplicate trend statistic tab!");
                  }
                })
              .ConfigureAwait(true);
          },
          errorCallback: this);

        return _DuplicateTabCommand;
      }
    }

    public IAsyncCommand? CloseTabCommand
    {
      get
      {
        // Removal goes through the configuration model on the thread pool; a false result is
        // logged and nothing else happens here.
        _CloseTabCommand ??= new AsyncCommand(
          async () =>
          {
            await Task.Run(
                () =>
                {
                  if (!_ConfigurationModel.RemoveTab(TabId))
                  {
                    Logger.Error("Failed to remove trend statistic tab!");
                  }
                })
              .ConfigureAwait(true);
          },
          errorCallback: this);

        return _CloseTabCommand;
      }
    }

    /// <summary>
    /// Gets a flag indicating whether the update of trend lines collection is in progress (re-build / refresh)
    /// </summary>
    public bool IsRebuildingTrendlines
    {
      get => _BackingFieldIsRebuildingTrendlines;
      private set
      {
        if (_BackingFieldIsRebuildingTrendlines == value)
        {
          return;
        }
        _BackingFieldIsRebuildingTrendlines = value;
        RaisePropertyChanged();
      }
    }
    
    public IAsyncCommand? ToggleSelectAllCommand
    {
      get
      {
        // Runs inside busy mode; it collects only the lines matching the search whose selection
        // differs from the target state, then sends them to the model in one bulk update. The flag
        // itself is not written here.
        _ToggleSelectAllCommand ??= new AsyncCommand(
          async () =>
          {
            using var busyState = await BusyController.EnterBusyModeAsync()
              .ConfigureAwait(true);

            await Task.Run(() =>
                {
                  var selectionChanges = new List<TrendLineConfiguration>();

                  // Example: a mixed (null) or false flag selects all matching lines; only a true
                  // flag deselects them.
                  var addToSelection = !_AreAllTrendLinesSelected.HasValue || !_AreAllTrendLinesSelected.Value;

                  lock (_TrendlineViewModelsDictionaryLock)
                  {
                    foreach (var trendlineViewModel in _TrendlineViewModelsDictionary.Values.Where(x => x.DoesMatchSearchTerm))
                    {
                      var lineConfiguration = trendlineViewModel.Configuration;
                      
                      if (addToSelection)
                      {
                        if (!lineConfiguration.IsSelected)
                        {
                          selectionChanges.Add(lineConfiguration);
                        }
                      }
                      else
                      {
                        if (lineConfiguration.IsSelected)
                        {
                          selectionChanges.Add(lineConfiguration);
                        }
                      }
                    }
                  }

                  // Nothing to change, so the model is not called.
                  if (selectionChanges.Count == 0)
                  {
                    return;
                  }
                  
                  _ConfigurationModel.UpdateIsSelectedRange(TabId, selectionChanges, addToSelection);
                })
              .ConfigureAwait(true);
          },
          errorCallback: this);

        return _ToggleSelectAllCommand;
      }
    }
    
    public IAsyncCommand? ToggleEnableMultiSourceCommand
    {
      get
      {
        // Goes through the IsMultiSourceEnabled setter, so the subject and grouping updates happen
        // as for any other change.
        return _ToggleEnableMultiSourceCommand ??= new AsyncCommand(
          () =>
          {
            IsMultiSourceEnabled = !IsMultiSourceEnabled;
          },
          errorCallback: this);
      }
    }
    #endregion

    #endregion

    /// <summary>
    /// Normalizes the term like UpdateDoesMatchSearchTerm does, e.g. "Temp - (Zone 1).Max" becomes
    /// "TEMPZONE1MAX"; null counts as empty. Each view model's DoesMatchSearchTerm is updated under
    /// the lock, and the tri-state flag is then recomputed from a snapshot outside it.
    /// </summary>
    public void FilterTrendlinesByName(string? filterTerm)
    {
      if (filterTerm == null)
      {
        filterTerm = string.Empty;
      }

      var precomputedFilterTerm = REPLACE_REGEX.Replace(filterTerm.ToUpperInvariant(), "");

      // The comparison uses the normalized form, so "zone 1" after "zone1" is skipped.
      if (_LastUsedFilterTerm == precomputedFilterTerm)
      {
        return;
      }

      _LastUsedFilterTerm = precomputedFilterTerm;

      List<TrendlineViewModel> result;
      lock (_TrendlineViewModelsDictionaryLock)
      {
        // Whitespace-only input matches everything; a term made only of removed characters, such
        // as "--", normalizes to empty and also matches everything through
        // UpdateDoesMatchSearchTerm.
        if (string.IsNullOrWhiteSpace(filterTerm))
        {
          foreach (var trendlineViewModel in _TrendlineViewModelsDictionary.Values)
          {
            trendlineViewModel.DoesMatchSearchTerm = true;
          }
        }
        else
        {
          foreach (var trendlineViewModel in _TrendlineViewModelsDictionary.Values)
          {
            UpdateDoesMatchSearchTerm(trendlineViewModel, in precomputedFilterTerm);
          }
        }

        result = _TrendlineViewModelsDictionary.Values.ToList();
      }

      UpdateAreAllLinesSelectedFlag(result);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public TrendLineStatisticViewModel? GetStatisticViewModelForTrendline(string? combinedId)
    {
      if (combinedId == null)
      {
        return default;
      }

      lock (_TrendlineViewModelsDictionaryLock)
      {
        if (_TrendlineViewModelsDictionary.TryGetValue(combinedId, out var trendLineViewModel))
        {
          return trendLineViewModel.StatisticViewModel;
        }
      }

      return default;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void ResetStatisticsForTrackerPosition()
    {
      lock (_TrendlineViewModelsDictionaryLock)
      {
        foreach (var trendlineViewModel in _TrendlineViewModelsDictionary.Values)
        {
          trendlineViewModel.StatisticViewModel.TrackerPositionValue
            = TrendLineValue.UNDEFINED;
        }
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void SetStatisticsForTrackerPosition(IDictionary<string, TrendLineValue> trackerPosValues)
    {
      lock (_TrendlineViewModelsDictionaryLock)
      {
        foreach (var trendlineViewModel in _TrendlineViewModelsDictionary.Values)
        {
          if (trackerPosValues.TryGetValue(trendlineViewModel.CombinedId, out var value))
          {
            trendlineViewModel.StatisticViewModel.TrackerPositionValue = value;
          }
          else
          {
            trendlineViewModel.StatisticViewModel.TrackerPositionValue
              = TrendLineValue.UNDEFINED;
          }
        }
      }
    }

    /// <summary>
    /// <para>
    /// Notifies this instance about available <see cref="ITrendLine"/> instances (mapped to their <see cref="ITrendLineSource"/>)
    /// which are present for the trend system that are available to be filtered by.
    /// </para>
    /// </summary>
    /// <param name="availableValues">
    /// The available values (mapped by their associated <see cref="ITrendLineSource"/>).
    /// The values for the <see cref="ITrendLine"/> collections <b>have</b> to be sorted by their <see cref="ITrendLine.SortingIndex"/>.
    /// If passing <c>null</c>, all available trend lines will be cleared.
    /// </param>
    public async Task UpdateAvailableValuesAsync(IReadOnlyDictionary<string, IReadOnlyList<ITrendLine>>? availableValues, CancellationToken cancellationToken)
    {
      lock (_AvailableValuesPerSourceLock)
      {
        _IsDirty = true;

        _AvailableValuesPerSource = availableValues ?? new Dictionary<string, IReadOnlyList<ITrendLine>>(0);
      }

      if (_IsResuming)
      {
        await RebuildTrendLineViewModelsCollectionAsync(cancellationToken)
          .ConfigureAwait(false);
      }
      else
      {
        ClearTrendlines();
      }
    }
    
    /// <summary>
    /// All three views share _Trendlines. The available view groups by SourceName. The selected
    /// view also groups and filters live on IsSelected. The selected-and-enabled view filters live
    /// on IsSelected and IsEnabled without grouping, so changing those properties refilters without
    /// a manual refresh.
    /// </summary>
    private void SetupCollectionViews()
    {
      ExecuteOnUiThread(
          () =>
          {
            // sort by name (= basically the collection ctor)
            _AvailableTrendlinesCollectionViewSource = new CollectionViewSource
              {
                Source = _Trendlines,
                IsLiveGroupingRequested = IsMultiSourceEnabled,
                LiveGroupingProperties = { nameof(TrendlineViewModel.SourceId) },
                GroupDescriptions = { new PropertyGroupDescription(nameof(TrendlineViewModel.SourceName)) },
              };
            
            _SelectedTrendlinesCollectionViewSource = new CollectionViewSource
              {
                Source = _Trendlines,
                IsLiveGroupingRequested = IsMultiSourceEnabled,
                IsLiveFilteringRequested = true,
                LiveFilteringProperties = { nameof(TrendlineViewModel.IsSelected) },
                GroupDescriptions = { new PropertyGroupDescription(nameof(TrendlineViewModel.SourceName)) },
              };
            _SelectedTrendlinesCollectionViewSource.Filter += FilterSelectedTrendlines;
              
            
            _SelectedAndEnabledTrendlinesCollectionViewSource = new CollectionViewSource
              {
                Source = _Trendlines,
                IsLiveFilteringRequested = true,
                // sorting has the same underlying performance impact as grouping
                // ==> only sort by name
                LiveFilteringProperties =
                {
                  nameof(TrendlineViewModel.IsSelected),
                  nameof(TrendlineViewModel.IsEnabled),
                },
              };
            _SelectedAndEnabledTrendlinesCollectionViewSource.Filter += FilterSelectedAndEnabledTrendlines;
          },
          DispatcherPriority.Normal);
    }

    /// <summary>
    /// Items that are not TrendlineViewModel are logged and hidden.
    /// </summary>
    private static void FilterSelectedTrendlines(object sender, FilterEventArgs e)
    {
      if (e.Item is TrendlineViewModel viewModel)
      {
        e.Accepted = viewModel.IsSelected;
      }
      else
      {
        Logging.Logger.Default().Warn($"Received unexpected item type '{e.Item?.GetType().Name}' for trend line filtering.");
        e.Accepted = false;
      }
    }
    
    private static void FilterSelectedAndEnabledTrendlines(object sender, FilterEventArgs e)
    {
      if (e.Item is TrendlineViewModel viewModel)
      {
        e.Accepted = viewModel.IsSelected && viewModel.IsEnabled;
      }
      else
      {
        Logging.Logger.Default().Warn($"Received unexpected item type '{e.Item?.GetType().Name}' for trend line filtering.");
        e.Accepted = false;
      }
    }
    
    /// <summary>
    /// Expects filter to be normalized already; the line name is normalized the same way and tested
    /// as a substring. Example: the name "Temp - (Zone 1).Max" gives "TEMPZONE1MAX", so the filter
    /// "zone1" (normalized "ZONE1") matches. A null name counts as empty.
    /// </summary>
    private static void UpdateDoesMatchSearchTerm(
      TrendlineViewModel trendlineViewModel,
      in string filter)
    {
      if (string.IsNullOrWhiteSpace(filter))
      {
        trendlineViewModel.DoesMatchSearchTerm = true;
      }
      else
      {
        // NOTE: For a number of reasons, we are *not* searching through the available trend line instances,
        // but through the UI's items' source, which is much smaller and hence way faster.
        var trendLineName = trendlineViewModel.TrendlineName ?? string.Empty;
        var precomputedTrendLineName = REPLACE_REGEX.Replace(trendLineName.ToUpperInvariant(), "");
        trendlineViewModel.DoesMatchSearchTerm = precomputedTrendLineName.Contains(filter, StringComparison.InvariantCulture);
      }
    }

    /// <summary>
    /// Drops all view models; TrimExcess also releases the dictionary's capacity, and the
    /// collection is cleared on the UI thread.
    /// </summary>
    private void ClearTrendlines()
    {
      // free allocated resources (even if no other instance might have subscribed to our events, the UI thread
      // might still hold on to instances, hence `RemoveEventHandler()` is **not** doing it fully).
      lock (_TrendlineViewModelsDictionaryLock)
      {
        _TrendlineViewModelsDictionary.Clear();
        _TrendlineViewModelsDictionary.TrimExcess();
      }

      lock (_TrendlinesLock)
      {
        ExecuteOnUiThread(
            () =>
            {
              _Trendlines.Clear();
            },
            DispatcherPriority.Normal);
      }
    }

    private void SetupReactiveSubjects()
    {
      _ToggleMultiSourceEnabledSubject = new Subject<bool>();
      // The handler ignores the pushed value and reads IsMultiSourceEnabled when it runs. On an
      // upstream error, OnErrorResumeNext switches to one value captured at setup, which leads to
      // one more handler call.
      _ToggleMultiSourceSubscription = _ToggleMultiSourceEnabledSubject!
        .Latest(schedulers: Schedulers.DefaultEventLoopScheduler)
        .OnErrorResumeNext(Observable.Return(_Configuration?.IsMultiSourceEnabled ?? false))
        .Subscribe(
          _ => OnMultiSourceEnabledChanged(IsMultiSourceEnabled),
          ex => Logger.Error(nameof(_ToggleMultiSourceEnabledSubject), ex));
    }

    /// <summary>
    /// Disposes the subscription before its subject and nulls both, so a second call (suspend and
    /// then Dispose) does nothing; ObjectDisposedException is ignored.
    /// </summary>
    private void DisposeReactiveSubjects()
    {
      try
      {
        _ToggleMultiSourceSubscription?.Dispose();
        _ToggleMultiSourceSubscription = default;

        _ToggleMultiSourceEnabledSubject?.Dispose();
        _ToggleMultiSourceEnabledSubject = default;
      }
      catch (ObjectDisposedException)
      {
      }
    }
    
    /// <summary>
    /// Non-blocking update of trend line viewmodels (called when current trend source selection has changed or a complete refresh has been requested)
    /// </summary>
    private async Task RebuildTrendLineViewModelsCollectionAsync(CancellationToken cancellationToken)
    {
      Task task;
      try
      {
        IsRebuildingTrendlines = true;
        
        task = Task.Run(
            () =>
            {
              cancellationToken.ThrowIfCancellationRequested();
              
              // NOTE: This potentially very time consuming - but trend system does *not* keep track what
              // currently changed so has to do a complete refresh
              var trendLinesOfInterest = GetAvailableValuesOfInterest();
              
              cancellationToken.ThrowIfCancellationRequested();

              // Reuses existing view models by key, so their state survives a rebuild; only lines
              // with a stored configuration are kept.
              var trendViewModels = GetOrCreateTrendLineViewModels(trendLinesOfInterest);

              // create and assign edit view models (and add their evaluation calls)
              // to the execution queue!
              lock (_TrendlineViewModelsDictionaryLock)
              {
                // clear (and dispose) not needed trend line view models
                foreach (var removedLineId in _TrendlineViewModelsDictionary.Keys.Except(trendViewModels.Select(x => x.CombinedId)))
                {
                  if (_TrendlineViewModelsDictionary.TryGetValue(removedLineId, out var trendLineViewModel))
                  {
                    trendLineViewModel.OnTrendLineHighlightingRequested -= OnTrendLineHighlightingRequested;
                  }
                }
                _TrendlineViewModelsDictionary.Clear();
                
                // re-populate view model collection + update backing dictionary
                for (var i = 0; i < trendViewModels.Count; i++)
                {
                  cancellationToken.ThrowIfCancellationRequested();
                  
                  var trendlineViewModel = trendViewModels[i];
                  // The indexer overwrites rather than throws, so a key that occurs twice keeps
                  // the last view model.
                  _TrendlineViewModelsDictionary[trendlineViewModel.CombinedId] = trendlineViewModel;
                }
              }

              lock (_TrendlinesLock)
              {
                // update trend lines collection
                ExecuteOnUiThread(
                    () =>
                    {
                      // ReplaceRange swaps the whole collection in the sorted order produced by
                      // GetOrCreateTrendLineViewModels.
                      _Trendlines.ReplaceRange(trendViewModels);
                    },
                    DispatcherPriority.Normal);
              }
              
              // The flag is computed from the new list, which already carries search matches.
              UpdateAreAllLinesSelectedFlag(trendViewModels);

              // trigger another evaluation cycle so all trend line statistic calculations can be updated properly
              _DataLoaderService.RequestStatistics();
              
            },
            cancellationToken);
      }
      catch (OperationCanceledException)
      {
        IsRebuildingTrendlines = false;
        Logger.Debug("[TrendStatisticTabViewModel.RebuildTrendLineViewModelsCollectionAsync] Task cancelled.");
        return;
      }

      try
      {
        await task
          .ConfigureAwait(false);
      }
      catch (OperationCanceledException)
      {
        Logger.Debug("[TrendStatisticTabViewModel.RebuildTrendLineViewModelsCollectionAsync] Task cancelled.");
      }
      catch (ObjectDisposedException)
      {
      }
      finally
      {
        IsRebuildingTrendlines = false;
      }
    }

    /// <summary>
    /// Example: with {"A": …, "B": …} and primary source "A", multi-source off gives {"A": …} and
    /// multi-source on gives a copy of both; a missing primary source or a null map gives an empty
    /// map with a warning.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlyList<ITrendLine>> GetAvailableValuesOfInterest()
    {
      lock (_AvailableValuesPerSourceLock)
      {
        if (_AvailableValuesPerSource == null)
        {
          Logger.Warn("Available trend values list was null.");
          return new Dictionary<string, IReadOnlyList<ITrendLine>>(0);
        }

        if (IsMultiSourceEnabled)
        {
          return _AvailableValuesPerSource.ToImmutableDictionary();
        }

        if (_AvailableValuesPerSource.TryGetValue(_ConfigurationModel.PrimarySourceId, out var primarySourceValues))
        {
          return new Dictionary<string, IReadOnlyList<ITrendLine>>(1) { [_ConfigurationModel.PrimarySourceId] = primarySourceValues };
        }
        
        Logger.Warn("Available trend values list was empty.");
        return new Dictionary<string, IReadOnlyList<ITrendLine>>(0);
      }
    }
    
    /// <summary>
    /// Takes a snapshot of the existing view models, loads the tab's configurations for the given
    /// sources keyed by CombinedId (ToDictionary throws on a duplicate key), then matches each
    /// trend line via sourceId + ":" + ValueId, e.g. "S1:42".
    /// </summary>
    private IReadOnlyList<TrendlineViewModel> GetOrCreateTrendLineViewModels(
      IReadOnlyDictionary<string, IReadOnlyList<ITrendLine>> trendLinesPerSource)
    {
      var availableTrendLines = new List<TrendlineViewModel>();

      ImmutableDictionary<string, TrendlineViewModel> existingTrendlineViewModels;
      
      lock (_TrendlineViewModelsDictionaryLock)
      {
        existingTrendlineViewModels = _TrendlineViewModelsDictionary.ToImmutableDictionary();
      }

      var sourceIds = trendLinesPerSource.Select(x => x.Key);

      // request trend line configurations for given combination of line IDs and source IDs.
      // NOTE: Must return a configuration instance for each combination of trend line and source ID, being null
      // if the trend line is not defined in the backing configuration.
      var configurations = _ConfigurationModel
        .GetLineConfigurations(TabId, sourceIds)
        .ToDictionary(
          keySelector: x => x.CombinedId,
          elementSelector: x => x);
      
      foreach ((var sourceId, var trendLines) in trendLinesPerSource)
      {
        var keyBase = sourceId + ":";
        
        for (var i = 0; i < trendLines.Count; i++)
        {
          var trendLine = trendLines[i];

          var key = keyBase + trendLine.ValueId;
          // Trend lines with no configuration for this tab are left out entirely.
          if (!configurations.TryGetValue(key, out var configuration))
          {
            continue;
          }
          
          if (existingTrendlineViewModels.TryGetValue(key, out var trendlineViewModel))
          {
            // A reused view model takes the current configuration before it goes back into the
            // list.
            trendlineViewModel.Configuration.Apply(configuration, false, false);
            availableTrendLines.Add(trendlineViewModel);
          }
          else
          {
            var viewModel = InitTrendLineViewModel(trendLine, configuration);
            availableTrendLines.Add(viewModel);
            // Only new view models get the highlight handler here, which is why OnResumeAsync
            // removes it before adding it.
            viewModel.OnTrendLineHighlightingRequested += OnTrendLineHighlightingRequested;
          }
        }
      }
      
      // NOTE: Will be sorted by grouping if the mulit source feature is enabled!
      // ==> sort by source ID > then sorting index
      if (_Configuration.IsMultiSourceEnabled)
      {
        // Ordinal SourceId first, then SortingIndex, matching the grouping in the views; List.Sort
        // is unstable, so equal sorting indexes have no fixed order.
        availableTrendLines.Sort((x, y) =>
          {
            var result = string.Compare(x.SourceId, y.SourceId, StringComparison.Ordinal);
            if (result != 0)
            {
              return result;
            }

            return x.Configuration.SortingIndex.CompareTo(y.Configuration.SortingIndex);
          }); 
      }
      // ==> sort plainly by sorting index
      else
      {
        availableTrendLines.Sort((x, y) => x.Configuration.SortingIndex.CompareTo(y.Configuration.SortingIndex));
      }
      
      return availableTrendLines;
    }

    /// <summary>
    /// Forwards hover highlighting to the highlighter; after Dispose the highlighter is null and
    /// the call does nothing.
    /// </summary>
    private void OnTrendLineHighlightingRequested(string lineId, bool doHighlight)
    {
      _LineHighlighter?.HighlightTrendLine(lineId, doHighlight);
    }

    /// <summary>
    /// Only lines matching the search count. Example: selected, selected, unselected gives counts 2
    /// of 3, so the flag is null and the loop stops early; all unselected or no matches gives
    /// false; all selected gives true.
    /// </summary>
    private void UpdateAreAllLinesSelectedFlag(IReadOnlyList<TrendlineViewModel> result)
    {
      var selectionCount = 0;
      var searchMatchCount = 0;
      
      for (var i = 0; i < result.Count; i++)
      {
        var trendlineViewModel = result[i];
        
        if (!trendlineViewModel.DoesMatchSearchTerm)
        {
          continue;
        }

        searchMatchCount++;
        
        if (trendlineViewModel.IsSelected)
        {
          selectionCount++;
        }

        // "tri-state optimization" - no need to evaluate more lines if we already have a tri-state in progress
        // (means one of the trend lines has a different flag from the previous one!).
        if (selectionCount != searchMatchCount
            && selectionCount != 0)
        {
          AreAllTrendLinesSelected = default;
          return;
        }
      }

      AreAllTrendLinesSelected = selectionCount != 0;
    }

    private void OnMultiSourceEnabledChanged(bool enableMultiSource)
    {
      // The model flips its stored flag rather than setting a value, so each call toggles the flag
      // once.
      _ConfigurationModel.ToggleEnableMultiSourceFlag(TabId);

      if (enableMultiSource)
      {
        lock (_AvailableValuesPerSourceLock)
        {
          // With no values or a single source, enabling multi-source adds no lines, so no rebuild
          // is started.
          if (_AvailableValuesPerSource == null
              || _AvailableValuesPerSource.Count == 1)
          {
            return;
          }
        }

        TaskUtilities.FireAndForgetSafeAsync(
          RebuildTrendLineViewModelsCollectionAsync(CancellationToken.None),
          this);
      }
      else
      {
        // Disabling needs no rebuild: lines of non-primary sources are removed from the dictionary
        // and the rest are shown ordered by SortingIndex.
        IsRebuildingTrendlines = true;
        // manually purge/hide all unwanted trend lines
        TaskUtilities.FireAndForgetSafeAsync(
          Task.Run(() =>
          {
            try
            {
              List<TrendlineViewModel> result;
              lock (_TrendlineViewModelsDictionaryLock)
              {
                foreach (var lineId in _TrendlineViewModelsDictionary
                  .Where(x => !x.Value.Configuration.SourceId.Equals(_ConfigurationModel.PrimarySourceId, StringComparison.Ordinal))
                  .Select(x => x.Key)
                  .ToList())
                {
                  _TrendlineViewModelsDictionary.Remove(lineId);
                }

                result = _TrendlineViewModelsDictionary.Values
                  .OrderBy(x => x.Configuration.SortingIndex) // just order in the default way
                  .ToList();
              }

              lock (_TrendlinesLock)
              {
                ExecuteOnUiThread(
                  () => _Trendlines.ReplaceRange(result),
                  DispatcherPriority.Normal);
              }
            }
            finally
            {
              IsRebuildingTrendlines = false;
            }
          }),
          this);
      }
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private TrendlineViewModel InitTrendLineViewModel(ITrendLine trendLine, TrendLineConfiguration configuration)
    {
      if (trendLine.SourceId != configuration.SourceId
          || trendLine.ValueId != configuration.ValueId)
      {
        Logger.Fatal($"[{nameof(TrendStatisticTabViewModel)}.{nameof(InitTrendLineViewModel)}] " +
                     $"Passed a trend line and a configuration with different IDs! " +
                     $"Trendline: {trendLine.SourceId} - {trendLine.ValueId}, " +
                     $"Configuration: {configuration.SourceId} - {configuration.ValueId}");
        throw new ArgumentException("Passed invalid combination of trendline and it's configuration!");
      }
      
      var trendlineViewModel = new TrendlineViewModel(
        NavigationController,
        BusyController,
        trendLine,
        configuration,
        OnUserChangedTrendLineConfiguration);

      UpdateDoesMatchSearchTerm(trendlineViewModel, in _LastUsedFilterTerm);
      
      return trendlineViewModel;
    }

    /// <summary>
    /// Callback handed to each view model so that user edits are stored in the model under this
    /// tab's ID.
    /// </summary>
    private void OnUserChangedTrendLineConfiguration(
      TrendLineConfiguration originalConfiguration,
      TrendLineConfiguration changedConfiguration)
    {
      _ConfigurationModel.UpdateTrendLineConfiguration(
        TabId,
        originalConfiguration,
        changedConfiguration);
    }

    /// <summary>
    /// Ignores renames for other tabs or for a different primary source.
    /// </summary>
    private void ConfigurationModelOnTrendTabRenamed(object sender, TrendConfigurationTabRenamedEventArgs e)
    {
      if (e.TabId != TabId ||
          _ConfigurationModel == null
          || !_ConfigurationModel.PrimarySourceId.Equals(e.PrimarySourceId, StringComparison.Ordinal))
      {
        return;
      }

      TabName = e.TabName;
    }
    
    // NOTE: the associated trend line is guaranteed to exist since the trend line view model itself triggers this even that triggers us
    private void ConfigurationModelOnTrendLineConfigurationChanged(
      object? sender,
      TrendLineConfigurationChangedEventArgs e)
    {
      if (e.TabId != TabId
          || _ConfigurationModel == null
          || !_ConfigurationModel.PrimarySourceId.Equals(e.PrimarySourceId, StringComparison.Ordinal))
      {
        return;
      }

      List<TrendlineViewModel> viewModelsSnapshot;
      
      lock (_TrendlineViewModelsDictionaryLock)
      {
        // NOTE: Only handle update of existing view models. If the view model does not exist,
        // this trend line just hasn't been evaluated yet, so we don't need to update the trend line
        // data model yet.
        if (_TrendlineViewModelsDictionary.TryGetValue(e.Configuration.CombinedId, out var viewModel))
        {
          viewModel.Configuration = e.Configuration;
        }
        else
        {
          Logger.Error("Received trend line changed event, but trend line not found in the associated tab!");
          return;
        }
        
        viewModelsSnapshot = _TrendlineViewModelsDictionary.Values.ToList();
      }
      
      UpdateAreAllLinesSelectedFlag(viewModelsSnapshot);
    }
    
    /// <summary>
    /// Empty change sets are ignored; unknown lines are logged and skipped while the rest are still
    /// applied, then the flag is recomputed once.
    /// </summary>
    private void ConfigurationModelOnTrendLineConfigurationRangeChanged(
      object? sender,
      TrendLineConfigurationRangeChangedEventArgs e)
    {
      if (e.TabId != TabId
          || _ConfigurationModel == null
          || e.Changes.Count == 0
          || !_ConfigurationModel.PrimarySourceId.Equals(e.PrimarySourceId, StringComparison.Ordinal))
      {
        return;
      }

      List<TrendlineViewModel> viewModelsSnapshot;
      
      lock (_TrendlineViewModelsDictionaryLock)
      {
        // NOTE: Only handle update of existing view models. If the view model does not exist,
        // this trend line just hasn't been evaluated yet, so we don't need to update the trend line
        // data model yet.
        
        foreach ((_, var newLineConfiguration) in e.Changes)
        {
          if (!_TrendlineViewModelsDictionary.TryGetValue(newLineConfiguration.CombinedId, out var viewModel))
          {
            Logger.Error("Received trend line changed event, but trend line not found in the associated tab!");
            continue;
          }
          
          viewModel.Configuration = newLineConfiguration;
        }
        
        viewModelsSnapshot = _TrendlineViewModelsDictionary.Values.ToList();
      }

      UpdateAreAllLinesSelectedFlag(viewModelsSnapshot);
    }

    /// <summary>
    /// Removes whitespace, hyphens, colons, parentheses and periods before names and filter terms
    /// are compared.
    /// </summary>
    private static readonly Regex REPLACE_REGEX = new (@"(\s|\-|\:|\(|\)|\.)", RegexOptions.Compiled);
    
    // WARNING: Keep this a little bit below the trend evaluation / serialization flush interval so the tab will kind of
    // instantly has all data ready for display as soon as it becomes visible as well as to prevent numerous empty
    // UI re-evaluations!
    private const int CLEANUP_IN_SUSPEND_AFTER_SECONDS = 1200;
  }
}
