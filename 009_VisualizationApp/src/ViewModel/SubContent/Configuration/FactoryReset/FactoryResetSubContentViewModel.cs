/*
 * Offers one command that asks the user to confirm a factory reset, sends a reset request over the
 * tab's controller connection while busy mode is shown, and reports a failed request or a refused
 * reset in an error dialog. The connection is looked up from the IoC container by the tab's source
 * id each time the command runs, not held by the view model. Resume and suspend only log.
 */
using System.Threading.Tasks;
using System.Windows;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using Communication.Common.Api.Requests.Reset;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.Localization;
using Visualization.App.ViewModel.Dialog.Generic;
using Visualization.App.ViewModel.ViewState.Data;

namespace Visualization.App.ViewModel.SubContent.Configuration.FactoryReset
{
    /// <summary>
    /// Resets the connected controller to its factory settings after the user confirmed the warning.
    /// </summary>
    internal class FactoryResetSubContentViewModel : TabSubContentViewModel
    {
        /// <summary>
        /// Created on the first read of FactoryResetCommand and reused on every read after that.
        /// </summary>
        private IAsyncCommand _FactoryResetCommand;

        public FactoryResetSubContentViewModel(AbstractDataSourceInfo tabSourceInfo, Bundle savedInstanceBundle, INavigationController navigationController, IBusyController busyController)
            : base(tabSourceInfo, savedInstanceBundle, navigationController, busyController)
        {
        }

        public override SubContentNavigationStateEnum NavigationState => SubContentNavigationStateEnum.Configuration;

        public IAsyncCommand FactoryResetCommand => _FactoryResetCommand ??= new AsyncCommand(async () =>
        {
            var localization = ViewLocalizationManager.Instance;
            var confirmDialog = GenericDialogViewModel
                .FromWarning(localization.TXT_FACTORY_RESET, localization.TXT_HINT_FACTORY_RESET_WARNING)
                .SetDisplayButtons(MessageBoxButton.YesNo)
                .Build();

            // Any answer but Yes, including closing the dialog, ends the command before the
            // controller is contacted.
            if (await DialogController.ShowDialogAsync(confirmDialog).ConfigureAwait(true) != DialogResult.Yes)
            {
                return;
            }

            IBoilerConnection connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(TabSourceInfo.SourceId);
            ResetResponse response;
            // The busy scope ends as soon as the response arrives, so the error dialog below is
            // shown outside busy mode.
            using (await BusyController.EnterBusyModeAsync().ConfigureAwait(true))
            {
                response = await connection.ResetAsync(new ResetRequest(ResetMethod.FactoryReset)).ConfigureAwait(true);
            }

            // A request that failed in transfer and a controller that reports the reset as not
            // done both count as failure, and both show the response's status code.
            if (!response.WasSuccessful || !response.ResetSuccessful)
            {
                Logger.Error($"[{nameof(FactoryResetCommand)}] Factory reset failed: {response.StatusCode}");
                var errorDialog = GenericDialogViewModel.FromError(localization.TXT_FACTORY_RESET, response.StatusCode.ToString()).Build();
                await DialogController.ShowDialogAsync(errorDialog).ConfigureAwait(true);
            }
        }, this);

        protected override Task OnResumeAsync(IReadOnlyBundle savedInstance)
        {
            LogOnResume();
            return Task.CompletedTask;
        }

        protected override Task OnSuspendAsync(Bundle saveInstance)
        {
            LogOnSuspend();
            return Task.CompletedTask;
        }
    }
}
