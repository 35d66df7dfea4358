/*
 * Offers shortcuts that open an FTP client, a VNC viewer or a web browser for the connected
 * device. The device's IP endpoint is resolved once, at construction, from the connection manager,
 * and the three "supported" flags only record whether that worked. The "configured" flags depend
 * on the tool paths in the app settings. They are refreshed on resume and whenever those settings
 * change, while the view model is resumed. Each command first passes a licence check that can show
 * a warning dialog, and then hands the address to the diagnose utilities model.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using Common;
using Common.Settings;
using Common.Util;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.Model.Diagnosis.Utils;
using Visualization.App.Model.Settings;
using Visualization.App.ViewModel.Dialog.Generic;
using Visualization.App.ViewModel.ViewState.Data;
using Logger = Logging.Logger;

namespace Visualization.App.ViewModel.SubContent.Diagnosis.QuickAccess
{
    internal class QuickAccessSubContentViewModel : TabSubContentViewModel
    {
        /// <summary>
        /// Null unless the source is a connected boiler with a live connection whose connection
        /// string parses as an endpoint; all three commands throw when it is null.
        /// </summary>
        private readonly IPEndPoint? _TargetIpEndPoint;

        /// <summary>
        /// "Supported" depends only on the endpoint, while "configured" depends only on the tool
        /// paths in the settings, so each flag can be true without the other.
        /// </summary>
        private bool _IsFtpSupported;
        private bool _IsFtpConfigured;
        private bool _IsVncSupported;
        private bool _IsVncConfigured;
        private bool _IsWebInterfaceSupported;

        public bool IsFtpSupported
        {
            get => _IsFtpSupported;
            set
            {
                if (_IsFtpSupported == value) return;
                _IsFtpSupported = value;
                RaisePropertyChanged();
            }
        }

        public bool IsFtpConfigured
        {
            get => _IsFtpConfigured;
            set
            {
                if (_IsFtpConfigured == value) return;
                _IsFtpConfigured = value;
                RaisePropertyChanged();
            }
        }

        public bool IsVncSupported
        {
            get => _IsVncSupported;
            set
            {
                if (_IsVncSupported == value) return;
                _IsVncSupported = value;
                RaisePropertyChanged();
            }
        }

        public bool IsVncConfigured
        {
            get => _IsVncConfigured;
            set
            {
                if (_IsVncConfigured == value) return;
                _IsVncConfigured = value;
                RaisePropertyChanged();
            }
        }

        public bool IsWebInterfaceSupported
        {
            get => _IsWebInterfaceSupported;
            set
            {
                if (_IsWebInterfaceSupported == value) return;
                _IsWebInterfaceSupported = value;
                RaisePropertyChanged();
            }
        }

        public QuickAccessSubContentViewModel(AbstractDataSourceInfo tabSourceInfo, Bundle savedInstanceBundle,
            INavigationController navigationController, IBusyController busyController) : base(tabSourceInfo, savedInstanceBundle, navigationController, busyController)
        {
            _TargetIpEndPoint = GetTargetIpEndPoint();

            // All three features hinge on the same endpoint, so they are either all supported or
            // none of them are.
            IsFtpSupported = _TargetIpEndPoint != null;
            IsVncSupported = _TargetIpEndPoint != null;
            IsWebInterfaceSupported = _TargetIpEndPoint != null;
        }

        protected override Task OnResumeAsync(IReadOnlyBundle savedInstance)
        {
            LogOnResume();

            var settingsModel = SimpleIoc.Default.GetInstance<ISettingsModel>();
            // Paired with the removal in OnSuspendAsync, so each resume/suspend cycle adds one
            // handler and takes it away again instead of stacking them up.
            settingsModel.AppSettings.OnExternalToolsSettingsChanged += OnExternalToolsSettingsChanged;

            // Settings may have changed while no handler was attached, so the flags are recomputed
            // on every resume.
            UpdateConfiguredToolsProperties();

            return Task.CompletedTask;
        }

        protected override Task OnSuspendAsync(Bundle saveInstance)
        {
            LogOnSuspend();

            var settingsModel = SimpleIoc.Default.GetInstance<ISettingsModel>();
            settingsModel.AppSettings.OnExternalToolsSettingsChanged -= OnExternalToolsSettingsChanged;

            return Task.CompletedTask;
        }

        public override SubContentNavigationStateEnum NavigationState => SubContentNavigationStateEnum.Diagnosis;

        private IPEndPoint? GetTargetIpEndPoint()
        {
            if (TabSourceInfo.SourceType != DataSourceType.ConnectedBoiler)
            {
                return null;
            }

            var manager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            IBoilerConnection? connection = manager.GetConnection(TabSourceInfo.SourceId);

            if (connection == null)
            {
                Logger.Warn("[GetTargetIpEndPoint] Failed to fetch connection.");
                return null;
            }

            if (!IPEndPoint.TryParse(connection.ConnectionInfo.ConnectionString ?? string.Empty, out var ipEndPoint)) return null;

            return ipEndPoint;
        }

        private void UpdateConfiguredToolsProperties()
        {
            var settingsModel = SimpleIoc.Default.GetInstance<ISettingsModel>();
            var appSettings = settingsModel.AppSettings;
            var externalToolsSettings = appSettings.ExternalToolsSettings;

            // Only path validity is checked here; the endpoint is not.
            IsFtpConfigured = FileUtils.IsValidFilePath(externalToolsSettings.FTPClientPath);
            IsVncConfigured = FileUtils.IsValidFilePath(externalToolsSettings.VNCViewerPath);
        }

        private void OnExternalToolsSettingsChanged()
        {
            UpdateConfiguredToolsProperties();
        }

        private async Task<bool> CheckForLicensedFeatureAsync()
        {
            // Service access passes without a dialog. Otherwise the warning is awaited and false
            // stops the calling command.
            if (ViewFeatureManager.Instance.IsServiceAccess)
                return true;

            var notLicensedDialogVm = GenericDialogViewModel.FromWarning(ViewLocalizationManager.Instance.DIAG_FEATURE_NOT_LICENSED_TITLE,
                ViewLocalizationManager.Instance.DIAG_FEATURE_NOT_LICENSED_MSG)
                .Build();

            await DialogController.ShowDialogAsync(notLicensedDialogVm).ConfigureAwait(true);

            return false;
        }

        private IAsyncCommand? _OpenFtpClientCommand;
        public IAsyncCommand OpenFtpClientCommand =>
            _OpenFtpClientCommand ?? (_OpenFtpClientCommand = new AsyncCommand(async () =>
            {
                // The licence check comes before the endpoint check, so an unlicensed user sees
                // the dialog even when no endpoint exists.
                if (!await CheckForLicensedFeatureAsync().ConfigureAwait(true))
                    return;

                if (_TargetIpEndPoint == null)
                {
                    throw new InvalidOperationException("Target IP is null!");
                }

                var diagnoseUtilsModel = SimpleIoc.Default.GetInstance<IDiagnoseUtilsModel>();
                var externalSettings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings.ExternalToolsSettings;

                string? userDocumentsPath = null;

                try
                {
                    // If the folder lookup fails, the client is still started and null is passed
                    // as the documents path.
                    userDocumentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                }
                catch (Exception e)
                {
                    Logger.Warn("[OpenFtpClientCommand] Failed to get documents folder.", e);
                }


                // The host goes into an ftp:// address, so an IPv6 address is put in brackets.
                diagnoseUtilsModel.StartFTPClient(externalSettings.FTPClientPath, new UriBuilder(Uri.UriSchemeFtp, _TargetIpEndPoint.Address.ToString()).Host, userDocumentsPath);
            }, this));

        private IAsyncCommand? _OpenVncViewerCommand;
        public IAsyncCommand OpenVncViewerCommand =>
            _OpenVncViewerCommand ?? (_OpenVncViewerCommand = new AsyncCommand(async () =>
            {
                if (!await CheckForLicensedFeatureAsync().ConfigureAwait(true))
                    return;

                if (_TargetIpEndPoint == null)
                {
                    throw new InvalidOperationException("Target IP is null!");
                }

                var settingsModel = SimpleIoc.Default.GetInstance<ISettingsModel>();
                var appSettings = settingsModel.AppSettings;
                var externalToolsSettings = appSettings.ExternalToolsSettings;

                var diagnoseUtilsModel = SimpleIoc.Default.GetInstance<IDiagnoseUtilsModel>();
                // Unlike the FTP and browser commands, the viewer gets the bare address string,
                // not one passed through UriBuilder.
                diagnoseUtilsModel.StartVNCViewer(externalToolsSettings.VNCViewerPath, _TargetIpEndPoint.Address.ToString());
            }, this));

        private IAsyncCommand? _OpenWebBrowserCommand;
        public IAsyncCommand OpenWebBrowserCommand =>
            _OpenWebBrowserCommand ?? (_OpenWebBrowserCommand = new AsyncCommand(async () =>
            {
                if (!await CheckForLicensedFeatureAsync().ConfigureAwait(true))
                    return;

                if (_TargetIpEndPoint == null)
                {
                    throw new InvalidOperationException("Target IP is null!");
                }

                var diagnoseUtilsModel = SimpleIoc.Default.GetInstance<IDiagnoseUtilsModel>();
                diagnoseUtilsModel.StartDefaultBrowser(new UriBuilder(Uri.UriSchemeHttp, _TargetIpEndPoint.Address.ToString()).Uri);
            }, this));
    }
}
