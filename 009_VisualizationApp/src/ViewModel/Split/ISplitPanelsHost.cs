using System.Threading.Tasks;
using Visualization.App.Model.Common.DataSources.Info;

namespace Visualization.App.ViewModel.Split
{
    /// <summary>
    /// The owner of the split panels, as seen from one panel.
    /// </summary>
    internal interface ISplitPanelsHost
    {
        Task AddSplitPanel();

        Task RemoveSplitPanel(ISplitPanel panelToRemove);

        /// <summary>
        /// The number of tabs of all panels that show <paramref name="sourceInfo"/>.
        /// </summary>
        int GetTabItemsCount(AbstractDataSourceInfo sourceInfo);

        void OnSelectedSourceTabChanged(ISplitPanel origin, AbstractDataSourceInfo selectedSourceInfo);

        void OnUserInteraction(ISplitPanel origin);
    }
}
