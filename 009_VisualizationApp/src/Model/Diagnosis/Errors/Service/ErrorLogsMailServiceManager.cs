/*
 * Decides whether the error log mail service should exist and run, and keeps it in that state.
 * Initialize subscribes to changes of mailer settings, UI culture and licensed features, then runs
 * a first check. Every change reruns CheckMailingServiceStatus, which creates or updates and
 * starts the service when the notification mail feature is licensed and enabled in settings, and
 * otherwise stops it. A failed start or stop schedules a full recheck after five seconds. Shutdown
 * stops and disposes the service and blocks any later restart.
 */
using System;
using System.Threading.Tasks;
using Common.Settings;
using Common.Util;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.Model.Settings;

namespace Visualization.App.Model.Diagnosis.Errors.Service
{
    internal class ErrorLogsMailServiceManager : IErrorLogsMailServiceManager
    {
        #region Private Static Members

        /// <summary>
        /// Wait before CheckMailingServiceStatus runs again after a failed start or stop.
        /// </summary>
        private static readonly TimeSpan RETRY_DELAY = TimeSpan.FromMilliseconds(5000.0d);

        #endregion

        #region Private Members

        private readonly ILog _Logger = Logging.Logger.Default();
        private readonly ILicensedFeaturesHandler _FeaturesHandler;
        private readonly ISettingsModel _SettingsModel;
        /// <summary>
        /// Set by Shutdown and never cleared, so pending retries and late events cannot start the
        /// service again.
        /// </summary>
        private bool _IsShuttingDown;

        /// <summary>
        /// Created the first time it is needed and kept across stops. Only Shutdown disposes it and
        /// sets it back to null.
        /// </summary>
        private IErrorLogsMailService _MailService;

        #endregion

        #region Constructor

        public ErrorLogsMailServiceManager()
        {
            _FeaturesHandler = SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>();
            _SettingsModel = SimpleIoc.Default.GetInstance<ISettingsModel>();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// False as long as no service has been created.
        /// </summary>
        public bool IsRunning => _MailService?.IsRunning ?? false;

        #endregion

        #region Public Methods

        public void Initialize()
        {
            SubscribeToEvents(true);
            CheckMailingServiceStatus();
        }

        /// <summary>
        /// Unsubscribes first, so a settings or license event cannot start a new service during
        /// teardown.
        /// </summary>
        public void Shutdown()
        {
            _IsShuttingDown = true;
            SubscribeToEvents(false);
            _MailService?.Stop();
            (_MailService as IDisposable)?.SafeDispose();
            _MailService = null;
        }

        #endregion

        #region Private Methods

        private void SubscribeToEvents(bool doSubscribe)
        {
            if (doSubscribe)
            {
                _SettingsModel.AppSettings.OnMailerSettingsChanged += OnMailerOrCultureSettingsChanged;
                _SettingsModel.AppSettings.OnUiCultureSettingsChanged += OnMailerOrCultureSettingsChanged;
                _FeaturesHandler.OnUnlockedFeaturesChanged += OnLicensedFeaturesChanged;
            }
            else
            {
                _SettingsModel.AppSettings.OnMailerSettingsChanged -= OnMailerOrCultureSettingsChanged;
                _SettingsModel.AppSettings.OnUiCultureSettingsChanged -= OnMailerOrCultureSettingsChanged;
                _FeaturesHandler.OnUnlockedFeaturesChanged -= OnLicensedFeaturesChanged;
            }
        }

        #region Credentials Settings Events

        private void OnLicensedFeaturesChanged()
        {
            CheckMailingServiceStatus();
        }

        #endregion

        #region Mailer Settings Events

        private void OnMailerOrCultureSettingsChanged()
        {
            CheckMailingServiceStatus();
        }

        #endregion

        #region Check Methods

        private bool CheckIsNotificationServiceLicensed()
        {
            return _FeaturesHandler.IsNotificationMail;
        }

        private bool CheckIsMailServiceEnabledInSettings(out IMailerSettings mailerSettings, out ICultureSettings cultureSettings)
        {
            var appSettings = _SettingsModel.AppSettings;

            mailerSettings = appSettings.MailerSettings;
            cultureSettings = appSettings.CultureSettings;

            return mailerSettings.IsActivated;
        }

        private void CheckMailingServiceStatus()
        {
            bool isNotificationLicensed = CheckIsNotificationServiceLicensed();
            // Reads both settings objects fresh on each check and passes them to the service,
            // which then works with the current values.
            bool isMailServerEnabled = CheckIsMailServiceEnabledInSettings(out var mailerSettings, out var cultureSettings);
            bool isRunning = IsRunning;

            _Logger.Debug($"[{nameof(ErrorLogsMailServiceManager)}.{nameof(CheckMailingServiceStatus)}] isLicensed={isNotificationLicensed}, isEnabled={isMailServerEnabled}, isRunning={isRunning}");

            // All three conditions must hold for the service to run. For example, a licensed and
            // enabled service still goes to the stop branch once Shutdown has begun.
            if (isNotificationLicensed && isMailServerEnabled && _IsShuttingDown == false)
            {
                var service = _MailService;
                if (service == null)
                {
                    service = new ErrorLogsMailService(mailerSettings, cultureSettings);
                    _MailService = service;
                }
                else
                {
                    service.UpdateSettings(mailerSettings, cultureSettings);
                }

                // Start is called only on a stopped service. A service that is already running
                // just receives the new settings.
                if (service.IsRunning == false && service.Start() == false)
                {
                    _Logger.Error($"[{nameof(ErrorLogsMailServiceManager)}.{nameof(CheckMailingServiceStatus)}] Notification service could not be started.");
                    RetryCheckMailerServerStatus(RETRY_DELAY);
                }
            }
            else
            {
                // The license could be expired but the service was started (license was last day). This check is to avoid that the service will
                // shutdown andd earlier log entries wont be reported because the user configuration cannot be found anymone. If the received
                // error log settings are not set, because of deactivation, no error or fatal message will sent via mail.
                bool isLicensedFeatureExpired = CheckIfLicensedFeatureIsExpired();
                // A running service is left alone while the license has expired but still lists
                // the feature. A stopped service is not started again in that case.
                if (isLicensedFeatureExpired && isRunning)
                {
                    _Logger.Warn($"[{nameof(ErrorLogsMailServiceManager)}.{nameof(CheckMailingServiceStatus)}] Feature is licensed but the license has expired. Keeping the service alive to keep reporting errors via mail to contact persons.");
                    return;
                }

                var service = _MailService;
                if (service == null)
                    return;

                // A service that is not running is left as it is and is not disposed here.
                if (service.IsRunning && service.Stop() == false)
                {
                    _Logger.Error($"[{nameof(ErrorLogsMailServiceManager)}.{nameof(CheckMailingServiceStatus)}] Notification service could not be stopped.");
                    RetryCheckMailerServerStatus(RETRY_DELAY);
                }
            }
        }

        /// <summary>
        /// Runs without being awaited. After the delay, the recheck reads license and settings
        /// again, so it may start the service, stop it or leave it unchanged.
        /// </summary>
        private void RetryCheckMailerServerStatus(TimeSpan delay)
        {
            _Logger.Info($"[{nameof(ErrorLogsMailServiceManager)}.{nameof(RetryCheckMailerServerStatus)}] Retry in {delay.TotalSeconds} seconds.");
            Task.Run(async () =>
            {
                await Task.Delay(delay).ConfigureAwait(false);
                CheckMailingServiceStatus();
            });
        }

        /// <summary>
        /// True only when a license is loaded, its file grants the notification mail feature, and
        /// the license check reports Expired.
        /// </summary>
        private static bool CheckIfLicensedFeatureIsExpired()
        {
            var softwareLicenseHandler = SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>();
            var isLicenseLoaded = softwareLicenseHandler.IsLicenseLoaded;
            var hasMailServiceFeature = softwareLicenseHandler.LicenseFileVisualization4?.NotificationMail?.Value == true;
            var isLicenseExpired = softwareLicenseHandler.CheckLicense() == LicenseResult.Expired;

            return isLicenseLoaded && hasMailServiceFeature && isLicenseExpired;
        }

        #endregion

        #endregion
    }
}
