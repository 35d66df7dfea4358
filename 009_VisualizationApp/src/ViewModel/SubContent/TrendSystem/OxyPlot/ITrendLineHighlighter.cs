namespace Visualization.App.ViewModel.SubContent.TrendSystem.OxyPlot
{
    /// <summary>
    /// Shows one trend line highlighted in the plot.
    /// </summary>
    internal interface ITrendLineHighlighter
    {
        void HighlightTrendLine(string lineId, bool doHighlight);
    }
}
