using System.Threading.Tasks;

namespace Visualization.App.ViewModel.SubContent
{
    /// <summary>
    /// A view model that is created once before its first resume and destroyed once after its last suspend.
    /// </summary>
    internal interface IExtendedLifecycleViewModel
    {
        Task OnCreateAsync();

        Task OnDestroyAsync();
    }
}
