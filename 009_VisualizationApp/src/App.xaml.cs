/*
 * The start of the application: loads the code pages, sets up the logger, parses the command line,
 * registers the global exception handlers, initializes the services and models, configures the
 * MVVM controllers, creates the main view model and window, configures the handlers, navigates to
 * the main view model, starts the services after a delay and shows the connect dialog with the
 * parsed arguments. Unhandled exceptions are shown in the crash dialog; for an exception before
 * the services exist, the exception-dialog path registers just what that dialog needs.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.Initializing;
using Visualization.App.View.Dialog;
using Visualization.App.ViewModel;

namespace Visualization.App
{
    public partial class App : Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            AppInitializer.LoadCodePages();
            AppInitializer.InitializeLogger();

            // Prints the help and ends the process on --help
            var arguments = CommandLine.ParseArguments(e.Args);

            DispatcherUnhandledException += (sender, args) =>
            {
                args.Handled = true;
                ShowUnhandledException(args.Exception);
            };
            AppDomain.CurrentDomain.UnhandledException += (sender, args) => ShowUnhandledException(args.ExceptionObject as Exception);

            AppInitializer.InitializeServicesAndModels();
            AppInitializer.ConfigureMvvmControllers();

            var mainViewModel = new MainViewModel();
            MainWindow = new MainWindow { DataContext = mainViewModel };

            var dialogHandler = new DialogHandler(mainViewModel);
            AppInitializer.ConfigureMvvmHandlers(mainViewModel, mainViewModel, dialogHandler);

            MainWindow.Show();
            await SimpleIoc.Default.GetInstance<INavigationController>().NavigateAsync(mainViewModel).ConfigureAwait(true);

            TaskUtilities.FireAndForgetSafeAsync(StartupServicesDelayedAsync(mainViewModel), dialogHandler);
            await mainViewModel.ShowConnectDialogAsync(arguments).ConfigureAwait(true);
        }

        private static async Task StartupServicesDelayedAsync(MainViewModel mainViewModel)
        {
            await Task.Delay(AppInitializer.SERVICES_STARTUP_DELAY_MS).ConfigureAwait(true);
            mainViewModel.StartupServices();
        }

        /// <summary>
        /// Shows the exception in the crash dialog on the UI thread, through the registered dialog
        /// handler, or a new one when the exception came before the handlers were configured.
        /// </summary>
        private void ShowUnhandledException(Exception ex)
        {
            Logging.Logger.Default().Fatal("Unhandled exception.", ex);
            Dispatcher.Invoke(() =>
            {
                AppInitializer.InitializeServicesAndModels(isExceptionDialogInstance: true);
                AppInitializer.ConfigureMvvmControllers();

                var dialogController = SimpleIoc.Default.GetInstance<IDialogController>();
                dialogController.Handler ??= new DialogHandler(null);
                TaskUtilities.FireAndForgetSafeAsync(dialogController.ShowExceptionAsync(ex));
            });
        }
    }
}
