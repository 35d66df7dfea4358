namespace Visualization.App.ViewModel.SubContent.Home
{
    /// <summary>
    /// The kinds of page on the home sub content.
    /// </summary>
    internal enum PageType
    {
        Dashboard,
        SchemaPage
    }
}
