/*
 * The main window. Closing it runs the shutdown navigation, which asks the main view model and
 * shuts it down, and then ends the application with the exit code of that shutdown; while that
 * runs, or when the navigation is refused, the window stays open.
 */
using System.ComponentModel;
using System.Windows;
using CDE.MVVM.Navigation;
using GalaSoft.MvvmLight.Ioc;

namespace Visualization.App
{
    public partial class MainWindow : Window
    {
        private bool _IsShutdownRunning;
        private bool _IsShutdownDone;

        public MainWindow()
        {
            InitializeComponent();
        }

        private async void OnClosing(object sender, CancelEventArgs e)
        {
            if (_IsShutdownDone)
            {
                return;
            }

            e.Cancel = true;
            if (_IsShutdownRunning)
            {
                return;
            }

            _IsShutdownRunning = true;
            try
            {
                var navigationController = SimpleIoc.Default.GetInstance<INavigationController>();
                if (await navigationController.NavigateAsync(new ShutdownNavigationState()).ConfigureAwait(true))
                {
                    _IsShutdownDone = true;
                    Application.Current.Shutdown(navigationController.ShutdownExitCode ?? 0);
                }
            }
            finally
            {
                _IsShutdownRunning = false;
            }
        }
    }
}
