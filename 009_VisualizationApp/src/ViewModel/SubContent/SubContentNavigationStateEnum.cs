namespace Visualization.App.ViewModel.SubContent
{
    /// <summary>
    /// The sub contents of a source tab.
    /// </summary>
    internal enum SubContentNavigationStateEnum
    {
        Home,
        TrendSystem,
        Components,
        ManualOperation,
        Configuration,
        Diagnosis
    }
}
