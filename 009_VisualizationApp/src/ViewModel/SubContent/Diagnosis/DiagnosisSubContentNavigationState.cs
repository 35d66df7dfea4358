namespace Visualization.App.ViewModel.SubContent.Diagnosis
{
    /// <summary>
    /// The pages of the diagnosis sub content.
    /// </summary>
    internal enum DiagnosisSubContentNavigationState
    {
        Errors,
        QuickAccessTools,
        Counters
    }
}
