using System.Threading.Tasks;
using Visualization.App.Model.Common.DataSources.Info;

namespace Visualization.App.ViewModel.Split
{
    /// <summary>
    /// One panel of the main window, holding source tabs.
    /// </summary>
    internal interface ISplitPanel
    {
        int Id { get; }

        bool IsPrimaryPanel { get; }

        bool IsActive { get; set; }

        AbstractDataSourceInfo SelectedTabDataSourceInfo { get; }

        int GetTabItemsCount();

        int GetTabItemsCount(AbstractDataSourceInfo sourceInfo);

        int GetHiddenTabItemsCount();

        /// <summary>
        /// Moves all tabs of this panel, hidden ones included, to <paramref name="target"/>.
        /// </summary>
        Task TransferTabsToAsync(ISplitPanel target);
    }
}
