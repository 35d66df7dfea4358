using System;
using System.Collections.Generic;
using Visualization.App.Model.TrendSystem.Config.Tabs;

namespace Visualization.App.ViewModel.SubContent.TrendSystem
{
  /// <summary>
  /// Holds information about the current configurable trend line group (or: collection)
  /// given by <see cref="CurrentTrendLines"/>, a list of added trend lines (<see cref="AddedTrendLines"/>),
  /// and/or a list of removed trend lines (<see cref="RemovedTrendLines"/>)
  /// </summary>
  internal sealed class ConfigurableTrendLinesCollectionChangedEventArgs : EventArgs
  {
    #region Properties & Indexers

    /// <summary>
    /// The newly added trend lines after a change in the group
    /// </summary>
    public IReadOnlyList<TrendLineConfiguration> AddedTrendLines { get; }
    /// <summary>
    /// The removed trend lines after a change in the group
    /// </summary>
    public IReadOnlyList<TrendLineConfiguration> RemovedTrendLines { get; }
    /// <summary>
    /// All trend lines currently known by the collection instance
    /// </summary>
    public IReadOnlyList<TrendLineConfiguration> CurrentTrendLines { get; }

    #endregion

    /// <summary>
    /// C-tor injecting all collection data: added and removed trend lines as well
    /// as the current group state
    /// </summary>
    public ConfigurableTrendLinesCollectionChangedEventArgs(IReadOnlyList<TrendLineConfiguration> addedTrendLines, IReadOnlyList<TrendLineConfiguration> removedTrendLines, IReadOnlyList<TrendLineConfiguration> currentTrendLines)
    {
      // The lists are stored as given and are not copied, so a caller that changes a list
      // afterwards also changes what handlers of this event see.
      AddedTrendLines = addedTrendLines;
      // Any of the three lists may be null; this constructor does not check for it.
      RemovedTrendLines = removedTrendLines;
      CurrentTrendLines = currentTrendLines;
    }
  }
}
