/*
 * Keeps the loaded application settings and decides whether the UI language may change by tracking
 * the ids of open connections. The constructor first seeds this set with the live sources already
 * present, then subscribes to the data source manager. From then on, the added and remove
 * callbacks update the set for connection sources only. Each update runs under one lock and raises
 * LanguageChangeableFlagChanged only when the set moves between empty and non-empty. Besides this,
 * the class sends a test mail, lists bundled libraries with their licences and resolves paths the
 * user typed in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common.Email;
using Common.Settings;
using log4net;
using Visualization.App.Model.Common.DataSources.Events;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.Model.Settings
{
    /// <summary>
    /// Loads the application settings and saves them. The UI language can be changed only while no
    /// connection is open, since the controllers' texts were fetched in the old language.
    /// </summary>
    internal class SettingsModel : DataSourceAsyncEventListenerAdapter, ISettingsModel
    {
        private readonly ILog _Logger = Logging.Logger.Default();
        /// <summary>
        /// Callers of AppSettings must handle null, and in that case SaveSettings does nothing.
        /// </summary>
        private readonly ApplicationSettings _AppSettings;
        /// <summary>
        /// An empty set is what makes the language changeable. The set is guarded by
        /// _OpenConnectionsLock because IsLanguageChangeable reads it while the data source
        /// callbacks write it.
        /// </summary>
        private readonly HashSet<string> _OpenConnections = new HashSet<string>();
        private readonly object _OpenConnectionsLock = new object();

        /// <summary>
        /// Without a data source manager (the exception-dialog path) the language stays
        /// changeable. When the settings cannot be read, <see cref="AppSettings"/> is null.
        /// </summary>
        public SettingsModel(IDataSourceManager dataSourceManager)
        {
            try
            {
                var settings = new ApplicationSettings();
                // A false result from LoadSettings discards the instance instead of keeping its
                // defaults.
                _AppSettings = settings.LoadSettings() ? settings : null;
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so the model is still built and
                // subscribed, with AppSettings left null.
                _Logger.Error("Failed to read the application settings.", e);
            }

            if (dataSourceManager != null)
            {
                // Seeding happens before subscribing, so IsLanguageChangeable is already correct
                // for sources opened before this model existed.
                foreach (var info in dataSourceManager.GetLiveDataSourceInfos())
                {
                    _OpenConnections.Add(info.SourceId);
                }

                dataSourceManager.SubscribeToEvents(this);
            }
        }

        public event EventHandler LanguageChangeableFlagChanged;

        public IApplicationSettings AppSettings => _AppSettings;

        public bool IsLanguageChangeable
        {
            get
            {
                // The read takes the same lock as UpdateOpenConnections, so it never sees a change
                // that is only half applied.
                lock (_OpenConnectionsLock)
                {
                    return _OpenConnections.Count == 0;
                }
            }
        }

        public void SaveSettings()
        {
            _AppSettings?.SaveSettings();
        }

        public async Task<(bool success, string statusMessage)> SendTestMailAsync(string senderAddress, IList<string> receiverAddresses, string subject, string message, string smtpServerNameOrIp, int smtpPort, string smtpUserName, string smtpPassword, CancellationToken token)
        {
            // A null list becomes empty, and blank or whitespace-only entries are dropped. For
            // example, three entries of which two are blank leave one receiver.
            var receivers = receiverAddresses?.Where(x => !string.IsNullOrWhiteSpace(x)).ToList() ?? new List<string>();
            try
            {
                // ConfigureAwait(false) lets the rest of the method run without returning to the
                // calling context, including the lookup of the success text.
                await Mailer.SendMailAsync(senderAddress, receivers, subject, message, smtpServerNameOrIp, smtpPort, smtpUserName, smtpPassword, token).ConfigureAwait(false);
                return (true, ViewLocalizationManager.Instance.EMAIL_TEST_RESULT_SUCCESS);
            }
            catch (Exception e)
            {
                // Any failure is caught, and its message is returned as the status text together
                // with false, instead of being thrown to the caller.
                _Logger.Warn("Sending the test mail failed.", e);
                return (false, e.Message);
            }
        }

        public IReadOnlyList<ThirdPartySoftwareLicense> GetThirdPartySoftwareLicenses()
        {
            // A new list is built on every call, so a caller may change it without affecting later
            // calls.
            return new List<ThirdPartySoftwareLicense>
            {
                new ThirdPartySoftwareLicense(".NET", SoftwareLicenseTypeEnum.MsDotNet),
                new ThirdPartySoftwareLicense("BouncyCastle.Cryptography", SoftwareLicenseTypeEnum.MIT),
                new ThirdPartySoftwareLicense("IPNetwork2", SoftwareLicenseTypeEnum.BSD3),
                new ThirdPartySoftwareLicense("JetBrains.Annotations", SoftwareLicenseTypeEnum.MIT),
                new ThirdPartySoftwareLicense("LiteDB", SoftwareLicenseTypeEnum.MIT),
                new ThirdPartySoftwareLicense("log4net", SoftwareLicenseTypeEnum.Apache2),
                new ThirdPartySoftwareLicense("MailKit", SoftwareLicenseTypeEnum.MIT),
                new ThirdPartySoftwareLicense("MvvmLightLibsStd10", SoftwareLicenseTypeEnum.MIT),
                new ThirdPartySoftwareLicense("Newtonsoft.Json", SoftwareLicenseTypeEnum.MIT),
                new ThirdPartySoftwareLicense("NJsonSchema", SoftwareLicenseTypeEnum.MIT),
                new ThirdPartySoftwareLicense("OPC UA SDK", SoftwareLicenseTypeEnum.TraegerOpc),
                new ThirdPartySoftwareLicense("OxyPlot", SoftwareLicenseTypeEnum.MIT),
                new ThirdPartySoftwareLicense("System.Reactive", SoftwareLicenseTypeEnum.MIT)
            };
        }

        /// <summary>
        /// Expands environment variables and makes the path absolute; false for an empty or invalid
        /// path.
        /// </summary>
        public static bool TryGetFullPath(string path, out string fullPath)
        {
            fullPath = null;
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            try
            {
                // The path is trimmed first, then its environment variables are expanded, then a
                // relative result is resolved against the process's current directory. For
                // example, " logs " becomes the logs folder under the current directory.
                fullPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim()));
                return true;
            }
            catch (Exception)
            {
                // Any exception from expanding or resolving, such as illegal characters or an
                // over-long path, becomes false instead of escaping.
                fullPath = null;
                return false;
            }
        }

        public override Task<bool> OnDataSourceAddedAsync(DataSourceAddedEventArgs eventArgs)
        {
            // Only connection sources count, so any other kind of source leaves the flag
            // untouched.
            if (eventArgs.IsConnection)
            {
                // HashSet.Add ignores an id it already holds, so a repeated added event changes
                // neither the count nor the flag.
                UpdateOpenConnections(set => set.Add(eventArgs.SourceInfo.SourceId));
            }

            return Task.FromResult(true);
        }

        public override Task OnDataSourceRemoveAsync(DataSourceRemoveEventArgs eventArgs)
        {
            if (eventArgs.IsConnection)
            {
                // Removing an id that is not in the set changes nothing and raises no event.
                UpdateOpenConnections(set => set.Remove(eventArgs.SourceInfo.SourceId));
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// The change is applied, and emptiness is compared before and after it, all under the
        /// lock. The event is raised only after the lock is released, so handlers run without
        /// holding it. For example, removing A from {A} turns false into true and raises the event,
        /// while removing A from {A, B} leaves the flag false and raises nothing.
        /// </summary>
        private void UpdateOpenConnections(Func<HashSet<string>, bool> change)
        {
            bool wasChangeable;
            bool isChangeable;
            lock (_OpenConnectionsLock)
            {
                wasChangeable = _OpenConnections.Count == 0;
                change(_OpenConnections);
                isChangeable = _OpenConnections.Count == 0;
            }

            if (wasChangeable != isChangeable)
            {
                LanguageChangeableFlagChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// A library the application uses, with its licence, as shown in the settings.
    /// </summary>
    public class ThirdPartySoftwareLicense
    {
        public ThirdPartySoftwareLicense(string name, SoftwareLicenseTypeEnum licenseType)
        {
            Name = name;
            LicenseType = licenseType;
        }

        public string Name { get; }

        public SoftwareLicenseTypeEnum LicenseType { get; }
    }
}
