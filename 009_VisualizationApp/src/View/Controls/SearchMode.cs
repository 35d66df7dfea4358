namespace Visualization.App.View.Controls
{
    /// <summary>
    /// When a <see cref="SearchTextBox"/> raises its search: after a pause in typing (Escape clears the term), or
    /// also at once on Enter.
    /// </summary>
    public enum SearchMode
    {
        Instant,
        Delayed
    }
}
