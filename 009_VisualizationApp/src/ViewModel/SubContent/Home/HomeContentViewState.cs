namespace Visualization.App.ViewModel.SubContent.Home
{
    /// <summary>
    /// What the home sub content shows.
    /// </summary>
    internal enum HomeContentViewState
    {
        Dashboard,
        ViewingPage,
        EditablePage
    }
}
