using Visualization.App.ViewModel.ViewState.Data;

namespace Visualization.App.ViewModel.ViewState
{
    /// <summary>
    /// A view model that keeps the state of its view in a bundle.
    /// </summary>
    internal interface IViewStateSavingViewModel
    {
        IBundle ViewStateBundle { get; set; }

        IReadOnlyBundle GetRestoreBundle();
    }
}
