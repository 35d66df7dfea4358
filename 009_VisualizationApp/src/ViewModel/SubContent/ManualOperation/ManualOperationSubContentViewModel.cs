/*
 * Manual-operation variant of the components sub-content view model: it only reports
 * ManualOperation as its navigation state and hands every constructor argument unchanged to the
 * base.
 */
using CDE.MVVM.Navigation;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.ViewModel.SubContent.Components;
using Visualization.App.ViewModel.ViewState.Data;

namespace Visualization.App.ViewModel.SubContent.ManualOperation
{
    internal class ManualOperationSubContentViewModel : ComponentsSubContentViewModel
    {
        #region Properties

        #region Overrides of ComponentsSubContentViewModel

        /// <summary>
        /// A fixed value, identical for every instance whatever tab source it was built with.
        /// </summary>
        public override SubContentNavigationStateEnum NavigationState => SubContentNavigationStateEnum.ManualOperation;

        #endregion Overrides of ComponentsSubContentViewModel

        #endregion Properties

        /// <summary>
        /// Adds no logic of its own; all setup happens in the base constructor.
        /// </summary>
        public ManualOperationSubContentViewModel(AbstractDataSourceInfo tabSourceInfo,
                                                  Bundle savedInstance,
                                                  INavigationController navigationController,
                                                  IBusyController busyController)
            : base(tabSourceInfo, savedInstance, navigationController, busyController)
        {
        }
    }
}
