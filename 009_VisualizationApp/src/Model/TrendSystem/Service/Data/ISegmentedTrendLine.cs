using System;

namespace Visualization.App.Model.TrendSystem.Service.Data
{
    /// <summary>
    /// The values of one trend line, reduced for drawing.
    /// </summary>
    internal interface ISegmentedTrendLine
    {
        string SourceId { get; }

        string ValueId { get; }

        bool IsDirty { get; }

        ReadOnlySpan<TrendLineValue> GetLineValues();
    }
}
