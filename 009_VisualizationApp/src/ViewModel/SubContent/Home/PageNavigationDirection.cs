namespace Visualization.App.ViewModel.SubContent.Home
{
    /// <summary>
    /// Where to move from the selected home page.
    /// </summary>
    internal enum PageNavigationDirection
    {
        Previous,
        Next,
        Dashboard
    }
}
