using System.Collections.Generic;
using System.Threading.Tasks;
using Visualization.App.Model.SystemSchema;
using Visualization.App.Model.SystemSchema.PageData;

namespace Visualization.App.ViewModel.SubContent.Home.Schema
{
    /// <summary>
    /// The home sub content as seen from its pages: page lookup, page links and the list of values that can be placed.
    /// </summary>
    internal interface IHomeTabPageHost
    {
        IReadOnlyList<ISchemaPage> GetSchemaPages();

        Task<bool> NavigateToSchemaPageAsync(string pageId);

        void UpdateIsLoadingAvailableValuesFlag(bool isLoading);

        void ReplaceAvailableValues(IReadOnlyList<SchemaSelectionItemViewModel> viewModels);

        void UpdateAvailableValuesSelectionState(ConnectionAndValueKey key, bool isSelected);
    }
}
