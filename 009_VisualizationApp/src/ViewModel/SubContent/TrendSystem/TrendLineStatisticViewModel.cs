/*
 * Presents statistics for one trend line: the current, minimum and maximum values with their
 * timestamps, plus an overall and a visible average, formatted through ValueConversionUtil.
 * UpdateStatistics replaces the stored overall statistic item and raises change notifications only
 * for the parts that differ. UpdateVisibleAverage sets the average for the visible range. For
 * Digital and Boolean lines both averages are scaled to percent on read.
 */
using System;
using System.Threading.Tasks;
using CDE.MVVM.Navigation;
using GalaSoft.MvvmLight;
using Org.BouncyCastle.Utilities.Date;
using Visualization.App.Model.TrendSystem;
using Visualization.App.Model.TrendSystem.Service.Data;
using Visualization.App.Model.TrendSystem.Statistics;
using Visualization.App.Utils;

namespace Visualization.App.ViewModel.SubContent.TrendSystem
{
  internal class TrendLineStatisticViewModel : BaseViewModel
  {
    #region Variables

    /// <summary>
    /// Scales a 0..1 duty-cycle average to percent; for example, an average of 0.25 for a Boolean
    /// line is shown as 25.
    /// </summary>
    private const float DUTY_CYCLE_MULTIPLIER = 1e2f;

    private TrendValueStatisticItem _OverallStatisticItem;

    private readonly bool _DoUseDutyCycleMode;
    private double? _BackingFieldVisibleAverage;

    #endregion

    #region Properties & Indexers

    public ITrendLine TrendLine { get; }

    public bool IsAverageDutyCycleMode => _DoUseDutyCycleMode;

    public string CurrentValueString
    {
      get
      {
        // Before any statistic arrives, UNDEFINED is formatted rather than returning null, unlike
        // the min and max strings.
        var value = _OverallStatisticItem?.LatestValue ?? TrendLineValue.UNDEFINED;
        return ValueConversionUtil.ToString(TrendLine, in value);
      }
    }

    private TrendLineValue _BackingFieldTrackerPositionValue = TrendLineValue.UNDEFINED;

    public TrendLineValue TrackerPositionValue
    {
      get => _BackingFieldTrackerPositionValue;
      set
      {
        if (_BackingFieldTrackerPositionValue.Equals(value))
          return;
        _BackingFieldTrackerPositionValue = value;
        RaisePropertyChanged(nameof(TrackerPositionValue));
        RaisePropertyChanged(nameof(TrackerPositionValueString));
      }
    }

    public string TrackerPositionValueString
    {
      get
      {
        return ValueConversionUtil.ToString(TrendLine, in _BackingFieldTrackerPositionValue);
      }
    }
    
    public string MinValueString
    {
      get
      {
        var value = _OverallStatisticItem?.Minimum ?? TrendLineValue.UNDEFINED;
        // Min and max strings return null when no value is known, so the view can hide them.
        if (value == TrendLineValue.UNDEFINED)
          return null;
        return ValueConversionUtil.ToString(TrendLine, in value);
      }
    }

    public DateTime? MinValueTimestamp
    {
      get
      {
        var value = _OverallStatisticItem?.Minimum ?? TrendLineValue.UNDEFINED;
        // Timestamps are Unix milliseconds. A timestamp of zero or below, which includes the case
        // where no statistic is stored yet, yields null.
        if (value.Timestamp <= 0)
          return null;
        return DateTimeUtilities.UnixMsToDateTime(value.Timestamp);
      }
    }

    public string MaxValueString
    {
      get
      {
        var value = _OverallStatisticItem?.Maximum ?? TrendLineValue.UNDEFINED;
        if (value == TrendLineValue.UNDEFINED)
          return null;
        return ValueConversionUtil.ToString(TrendLine, in value);
      }
    }

    public DateTime? MaxValueTimestamp
    {
      get
      {
        var value = _OverallStatisticItem?.Maximum ?? TrendLineValue.UNDEFINED;
        if (value.Timestamp <= 0)
          return null;
        return DateTimeUtilities.UnixMsToDateTime(value.Timestamp);
      }
    }

    public float? TotalAverage
    {
      get
      {
        var average = _OverallStatisticItem?.Average;
        // NaN and infinity are turned into null before scaling. A null average stays null because
        // the lifted multiplication keeps it null.
        if (average != null && (float.IsNaN(average.Value) || float.IsInfinity(average.Value)))
          return null;
        if (_DoUseDutyCycleMode)
          average *= DUTY_CYCLE_MULTIPLIER;
        return average;
      }
    }

    public double? VisibleAverage
    {
      get
      {
        var average = _BackingFieldVisibleAverage;
        if (average != null && (double.IsNaN(average.Value) || double.IsInfinity(average.Value)))
          return null;
        if (_DoUseDutyCycleMode && average != null)
          average *= DUTY_CYCLE_MULTIPLIER;
        return average;
      }
      set
      {
        // The comparison uses the raw stored value, not the scaled one that the getter returns.
        if (_BackingFieldVisibleAverage.Equals(value))
          return;
        _BackingFieldVisibleAverage = value;
        RaisePropertyChanged(nameof(VisibleAverage));
      }
    }

    #endregion

    /// <inheritdoc />
    public TrendLineStatisticViewModel(IDialogController dialogController, INavigationController navigationController, IBusyController busyController, ITrendLine trendLine)
      : base(dialogController, navigationController, busyController)
    {
      TrendLine = trendLine ?? throw new ArgumentNullException(nameof(trendLine));
      // Only Digital and Boolean lines use duty-cycle mode; every other value type shows averages
      // unscaled.
      _DoUseDutyCycleMode = trendLine.ValueType switch
                            {
                              ITrendLine.Type.Digital => true,
                              ITrendLine.Type.Boolean => true,
                              _ => false
                            };
    }

    /// <inheritdoc />
    public override Task OnResumeAsync() => Task.CompletedTask;
    
    /// <inheritdoc />
    public override Task OnSuspendAsync() => Task.CompletedTask;

    public void UpdateVisibleAverage(double? average) => VisibleAverage = average;

    public void UpdateStatistics(TrendValueStatisticItem overallStatistic)
    {
      // While no item is stored, the null-conditional yields null, the ?? turns it into false, and
      // the negation makes it true. So the first call marks all four parts as changed and raises
      // every notification.
      var changedMinimum = !(_OverallStatisticItem?.Minimum.Equals(overallStatistic?.Minimum) ?? false);
      var changedMaximum = !(_OverallStatisticItem?.Maximum.Equals(overallStatistic?.Maximum) ?? false);
      var changedAverage = !(_OverallStatisticItem?.Average.Equals(overallStatistic?.Average) ?? false);
      var changedCurrent = !(_OverallStatisticItem?.LatestValue.Equals(overallStatistic?.LatestValue) ?? false);
      // The new item is stored before notifications are raised, so handlers that read the getters
      // see the updated values.
      _OverallStatisticItem = overallStatistic;
      if (changedAverage)
        RaisePropertyChanged(nameof(TotalAverage));
      if (changedMinimum)
      {
        RaisePropertyChanged(nameof(MinValueTimestamp));
        RaisePropertyChanged(nameof(MinValueString));
      }
      if (changedMaximum)
      {
        RaisePropertyChanged(nameof(MaxValueString));
        RaisePropertyChanged(nameof(MaxValueTimestamp));
      }
      if (changedCurrent)
        RaisePropertyChanged(nameof(CurrentValueString));
    }
  }
}
