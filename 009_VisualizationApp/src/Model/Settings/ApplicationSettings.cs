/*
 * Exposes one store of persisted application values through several settings interfaces: general
 * paths, trend system, mailer, UI culture, external tools and OPC UA. Every property reads and
 * writes the generated Settings.Default store directly. A setter that changes a value also marks
 * the dirty flag for its group. LoadSettings must succeed before SaveSettings will write anything.
 * SaveSettings persists the store, raises one change event for each dirty group, and then clears
 * all the flags. Passwords are kept in protected form through DataProtector, and the UI culture is
 * derived from the stored language code rather than stored itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using Common.Settings;
using Logging;
using Visualization.App.Properties;

namespace Visualization.App.Model.Settings
{
    using Settings = Visualization.App.Properties.Settings;

    /// <inheritdoc cref="IApplicationSettings"/>
    internal class ApplicationSettings : IApplicationSettings, ITrendSystemSettings, IMailerSettings, ICultureSettings, IExternalToolsSettings, IOpcUaSettings
    {
        /// <summary>
        /// Persisted string forms of IMailerSettings.NotificationMode in mailer_type; the
        /// SmtpNotificationMode getter reads any other string as Immediately.
        /// </summary>
        private const string NOTIFICATION_MODE_IMMEDIATELY = "immediately";
        private const string NOTIFICATION_MODE_HOURLY = "hourly";
        private const string NOTIFICATION_MODE_HOURLY_IMMEDIATE_ALARM = "hourly_immediate_alarm";
        /// <summary>
        /// Persisted integer forms of ITrendSystemSettings.ExportMode in
        /// trend_last_used_export_mode; the LastUsedExportMode getter reads any other integer as
        /// CurrentSelection and logs a warning.
        /// </summary>
        private const int TREND_EXPORT_MODE_SELECTION = 0;
        private const int TREND_EXPORT_MODE_ALL_DATA = 1;

        /// <summary>
        /// Only a successful Settings.Default.Reload in LoadSettings sets this to true. While it is
        /// false, SaveSettings refuses to write, so defaults in an unloaded store can't replace the
        /// saved file.
        /// </summary>
        private bool _IsLoaded = false;

        /// <summary>
        /// One flag per settings group. A setter raises its flag only when the value really
        /// changes; LoadSettings clears all of them, and so does SaveSettings once the store is
        /// saved. SaveSettings uses them to choose which change events to raise.
        /// </summary>
        private bool _IsGeneralSettingsDirty = false;
        private bool _IsUiCultureSettingsDirty = false;
        private bool _IsTrendSystemSettingsDirty = false;
        private bool _IsMailerSettingsDirty = false;
        private bool _IsExternalToolsSettingsDirty = false;
        private bool _IsOpcUaSettingsDirty = false;

        public ApplicationSettings()
        {
            // While is_update_required is true, Upgrade runs, the flag is cleared and the store is
            // saved at once, so later constructions skip this block.
            if (Settings.Default.is_update_required)
            {
                Settings.Default.Upgrade();
                Settings.Default.is_update_required = false;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Raised only from SaveSettings, after Settings.Default.Save has succeeded, and at most
        /// once per save for each dirty group.
        /// </summary>
        public event Action OnGeneralSettingsChanged;
        public event Action OnUiCultureSettingsChanged;
        public event Action OnTrendSystemsSettingsChanged;
        public event Action OnMailerSettingsChanged;
        public event Action OnExternalToolsSettingsChanged;
        public event Action OnOpcUaSettingsChanged;

        /// <summary>
        /// Each interface view returns this same instance, so writes through any view share one
        /// store and one set of dirty flags.
        /// </summary>
        public ITrendSystemSettings TrendSystemSettings => this;
        public IMailerSettings MailerSettings => this;
        public ICultureSettings CultureSettings => this;
        public IExternalToolsSettings ExternalToolsSettings => this;
        public IOpcUaSettings OpcUaSettings => this;

        public string LogFilesDirectory
        {
            get { return Settings.Default.general_log_path; }
            set
            {
                // Comparing with the current value first keeps a no-op assignment, such as writing
                // back the path just read, from marking the group dirty and firing
                // OnGeneralSettingsChanged on the next save.
                if (Equals(LogFilesDirectory, value))
                { return; }
                Settings.Default.general_log_path = value;
                _IsGeneralSettingsDirty = true;
            }
        }

        public string DefaultErrorLogsExportDirectory
        {
            get { return Settings.Default.general_default_error_logs_path; }
            set
            {
                if (Equals(DefaultErrorLogsExportDirectory, value))
                { return; }
                Settings.Default.general_default_error_logs_path = value;
                _IsGeneralSettingsDirty = true;
            }
        }
        public string DefaultSystemConfigurationExportDirectory
        {
            get { return Settings.Default.general_default_sys_config_export_path; }
            set
            {
                if (Equals(DefaultSystemConfigurationExportDirectory, value))
                { return; }
                Settings.Default.general_default_sys_config_export_path = value;
                _IsGeneralSettingsDirty = true;
            }
        }
        public string ExportFileNamePattern
        {
            get { return Settings.Default.general_export_filename_pattern; }
            set
            {
                if (Equals(ExportFileNamePattern, value))
                { return; }
                Settings.Default.general_export_filename_pattern = value;
                _IsGeneralSettingsDirty = true;
            }
        }
        /// <summary>
        /// Persisted by the next SaveSettings like any other value, but it marks no group dirty, so
        /// changing it alone raises no change event.
        /// </summary>
        public int AcknowledgedSoftwareLicenseExpiryDays
        {
            get { return Settings.Default.acknowledged_license_expiry_days; }
            set
            {
                if (Equals(AcknowledgedSoftwareLicenseExpiryDays, value))
                { return; }
                Settings.Default.acknowledged_license_expiry_days = value;

                // NOTE: Do not set dirty.
            }
        }

        /// <summary>
        /// Returns false if settings were never loaded or the store fails to save. Otherwise it
        /// returns true even when a listener throws.
        /// </summary>
        public bool SaveSettings()
        {
            var logger = Logger.Default();

            // Nothing is written and the dirty flags are kept, so a later call after LoadSettings
            // can still raise the pending events.
            if (!_IsLoaded)
            {
                logger.Fatal("[SaveSettings] Settings have not been loaded yet. Aborting saving the settings to avoid overwriting the current settings with default values.");
                return false;
            }

            // If Save throws, the method returns before any event and leaves every dirty flag set.
            // A later successful save then raises the events that are still pending.
            try
            {
                Settings.Default.Save();
            }
            catch (Exception ex)
            {
                logger.Error("Failed to save application settings.", ex);
                return false;
            }

            // Each group's event runs in its own try block, so one failing group can't stop the
            // others. Within one event, a throwing handler still stops the handlers after it in
            // that multicast. The order is general, trend, mailer, external tools, UI culture,
            // then OPC UA.
            if (_IsGeneralSettingsDirty)
            {
                try
                {
                    logger.Info("[OnGeneralSettingsChanged]");
                    OnGeneralSettingsChanged?.Invoke();
                }
                catch (Exception ex)
                {
                    logger.Error("[OnGeneralSettingsChanged] An event listener has thrown an exception.", ex);
                }
            }
            if (_IsTrendSystemSettingsDirty)
            {
                try
                {
                    logger.Info("[OnTrendSystemsSettingsChanged]");
                    OnTrendSystemsSettingsChanged?.Invoke();
                }
                catch (Exception ex)
                {
                    logger.Error("[OnTrendSystemsSettingsChanged] An event listener has thrown an exception.", ex);
                }
            }
            if (_IsMailerSettingsDirty)
            {
                try
                {
                    logger.Info("[OnMailerSettingsChanged]");
                    OnMailerSettingsChanged?.Invoke();
                }
                catch (Exception ex)
                {
                    logger.Error("[OnMailerSettingsChanged] An event listener has thrown an exception.", ex);
                }
            }
            if (_IsExternalToolsSettingsDirty)
            {
                try
                {
                    logger.Info("[OnExternalToolsSettingsChanged]");
                    OnExternalToolsSettingsChanged?.Invoke();
                }
                catch (Exception ex)
                {
                    logger.Error("[OnExternalToolsSettingsChanged] An event listener has thrown an exception.", ex);
                }
            }
            if (_IsUiCultureSettingsDirty)
            {
                try
                {
                    logger.Info("[OnUiCultureSettingsChanged]");
                    OnUiCultureSettingsChanged?.Invoke();
                }
                catch (Exception ex)
                {
                    logger.Error("[OnUiCultureSettingsChanged] An event listener has thrown an exception.", ex);
                }
            }
            if (_IsOpcUaSettingsDirty)
            {
                try
                {
                    logger.Info("[OnOpcUaSettingsChanged]");
                    OnOpcUaSettingsChanged?.Invoke();
                }
                catch (Exception ex)
                {
                    logger.Error("[OnOpcUaSettingsChanged] An event listener has thrown an exception.", ex);
                }
            }

            // Flags are cleared even when a listener threw, so the same change is not announced
            // again on the next save.
            _IsGeneralSettingsDirty = false;
            _IsTrendSystemSettingsDirty = false;
            _IsMailerSettingsDirty = false;
            _IsExternalToolsSettingsDirty = false;
            _IsUiCultureSettingsDirty = false;
            _IsOpcUaSettingsDirty = false;
            return true;
        }

        /// <summary>
        /// Reload replaces the in-memory values with the persisted ones, which discards any unsaved
        /// changes. If Reload throws, _IsLoaded and the dirty flags keep their previous values and
        /// false is returned.
        /// </summary>
        public bool LoadSettings()
        {
            try
            {
                Settings.Default.Reload();

                _IsLoaded = true;
                _IsGeneralSettingsDirty = false;
                _IsTrendSystemSettingsDirty = false;
                _IsMailerSettingsDirty = false;
                _IsExternalToolsSettingsDirty = false;
                _IsUiCultureSettingsDirty = false;
                _IsOpcUaSettingsDirty = false;

                // UiCulture is not part of the store, so it is rebuilt from the reloaded code.
                // Assigning it here does not mark the culture group dirty.
                UiCulture = GetCultureInfoByCultureCode(UiCultureCode);

                return true;
            }
            catch (Exception ex)
            {
                Logger.Default().Error("Failed to load application settings.", ex);
                return false;
            }
        }

        public int RequestInterval
        {
            get { return Settings.Default.trendsystem_request_interval; }
            set
            {
                if (Equals(RequestInterval, value))
                { return; }
                Settings.Default.trendsystem_request_interval = value;
                _IsTrendSystemSettingsDirty = true;
            }
        }
        /// <summary>
        /// Backed by a general_ key but flags the trend group, so a change raises
        /// OnTrendSystemsSettingsChanged rather than OnGeneralSettingsChanged.
        /// </summary>
        public string DefaultTrendExportDirectory
        {
            get { return Settings.Default.general_default_trend_path; }
            set
            {
                if (Equals(DefaultTrendExportDirectory, value))
                { return; }
                Settings.Default.general_default_trend_path = value;
                _IsTrendSystemSettingsDirty = true;
            }
        }
        public string AutoTrendExportDirectory
        {
            get { return Settings.Default.trend_auto_export_path; }
            set
            {
                if (Equals(AutoTrendExportDirectory, value))
                { return; }
                Settings.Default.trend_auto_export_path = value;
                _IsTrendSystemSettingsDirty = true;
            }
        }
        public TimeSpan TrendCacheMaxAge
        {
            get { return Settings.Default.trend_cache_max_age; }
            set
            {
                if (Equals(TrendCacheMaxAge, value))
                { return; }
                Settings.Default.trend_cache_max_age = value;
                _IsTrendSystemSettingsDirty = true;
            }
        }
        public long TrendCacheMaxSizeMb
        {
            get { return Settings.Default.trend_cache_max_size; }
            set
            {
                if (Equals(TrendCacheMaxSizeMb, value))
                { return; }
                Settings.Default.trend_cache_max_size = value;
                _IsTrendSystemSettingsDirty = true;
            }
        }
        /// <summary>
        /// The getter maps the stored integer: 0 → CurrentSelection, 1 → AllData, anything else →
        /// CurrentSelection with a warning.
        /// </summary>
        public ITrendSystemSettings.ExportMode LastUsedExportMode
        {
            get
            {
                var modeValue = Settings.Default.trend_last_used_export_mode;
                switch (modeValue)
                {
                    case TREND_EXPORT_MODE_SELECTION:
                        return ITrendSystemSettings.ExportMode.CurrentSelection;
                    case TREND_EXPORT_MODE_ALL_DATA:
                        return ITrendSystemSettings.ExportMode.AllData;
                    default:
                        Logger.Default().Warn($"Invalid export mode integer found in settings ({modeValue})");
                        return ITrendSystemSettings.ExportMode.CurrentSelection;
                }
            }
            set
            {
                // The comparison uses the mapped getter. If the store holds 7, the getter reads
                // CurrentSelection, so setting CurrentSelection returns here and 7 stays stored.
                if (Equals(LastUsedExportMode, value))
                { return; }
                int modeValue;
                switch (value)
                {
                    case ITrendSystemSettings.ExportMode.CurrentSelection:
                        modeValue = TREND_EXPORT_MODE_SELECTION;
                        break;
                    case ITrendSystemSettings.ExportMode.AllData:
                        modeValue = TREND_EXPORT_MODE_ALL_DATA;
                        break;
                    // An enum value outside the two known modes is logged and ignored; the store
                    // and the dirty flag stay unchanged.
                    default:
                        Logger.Default().Warn($"Tried to save invalid export mode  in settings ({value})");
                        return;
                }
                Settings.Default.trend_last_used_export_mode = modeValue;
                _IsTrendSystemSettingsDirty = true;
            }
        }
        public TimeSpan LastUsedExportInterval
        {
            get { return Settings.Default.trend_last_used_export_interval; }
            set
            {
                if (Equals(LastUsedExportInterval, value))
                { return; }
                Settings.Default.trend_last_used_export_interval = value;
                _IsTrendSystemSettingsDirty = true;
            }
        }
        public bool IsAutoExportOnErrorsEnabled
        {
            get { return Settings.Default.trend_auto_export_on_error; }
            set
            {
                if (Equals(IsAutoExportOnErrorsEnabled, value))
                { return; }
                Settings.Default.trend_auto_export_on_error = value;
                _IsTrendSystemSettingsDirty = true;
            }
        }

        public TimeSpan AutoExportOnErrorsIncludeBefore
        {
            get { return Settings.Default.trend_auto_export_on_error_before; }
            set
            {
                if (Equals(AutoExportOnErrorsIncludeBefore, value))
                { return; }
                Settings.Default.trend_auto_export_on_error_before = value;
                _IsTrendSystemSettingsDirty = true;
            }
        }

        public TimeSpan AutoExportOnErrorsIncludeAfter
        {
            get { return Settings.Default.trend_auto_export_on_error_after; }
            set
            {
                if (Equals(AutoExportOnErrorsIncludeAfter, value))
                { return; }
                Settings.Default.trend_auto_export_on_error_after = value;
                _IsTrendSystemSettingsDirty = true;
            }
        }

        /// <summary>
        /// Unlike LastUsedExportMode, an unknown stored string maps silently to Immediately with no
        /// warning.
        /// </summary>
        public IMailerSettings.NotificationMode SmtpNotificationMode
        {
            get
            {
                switch (Settings.Default.mailer_type)
                {
                    case NOTIFICATION_MODE_IMMEDIATELY:
                        return IMailerSettings.NotificationMode.Immediately;
                    case NOTIFICATION_MODE_HOURLY:
                        return IMailerSettings.NotificationMode.Hourly;
                    case NOTIFICATION_MODE_HOURLY_IMMEDIATE_ALARM:
                        return IMailerSettings.NotificationMode.HourlyImmediateAlarms;
                    default:
                        return IMailerSettings.NotificationMode.Immediately;
                }
            }
            set
            {
                // As with the export mode, a stored unknown string reads as Immediately. Setting
                // Immediately then counts as no change, so the unknown string is not replaced.
                if (Equals(SmtpNotificationMode, value))
                { return; }
                _IsMailerSettingsDirty = true;
                // An undefined enum value is still stored, as "immediately", and the group has
                // already been marked dirty.
                Settings.Default.mailer_type = value switch
                {
                    IMailerSettings.NotificationMode.Immediately => NOTIFICATION_MODE_IMMEDIATELY,
                    IMailerSettings.NotificationMode.Hourly => NOTIFICATION_MODE_HOURLY,
                    IMailerSettings.NotificationMode.HourlyImmediateAlarms => NOTIFICATION_MODE_HOURLY_IMMEDIATE_ALARM,
                    _ => NOTIFICATION_MODE_IMMEDIATELY
                };
            }
        }
        public TimeSpan SmtpNotificationTimeframeBegin
        {
            get { return Settings.Default.mailer_time_from; }
            set
            {
                if (Equals(SmtpNotificationTimeframeBegin, value))
                { return; }
                Settings.Default.mailer_time_from = value;
                _IsMailerSettingsDirty = true;
            }
        }
        public TimeSpan SmtpNotificationTimeframeEnd
        {
            get { return Settings.Default.mailer_time_to; }
            set
            {
                if (Equals(SmtpNotificationTimeframeEnd, value))
                { return; }
                Settings.Default.mailer_time_to = value;
                _IsMailerSettingsDirty = true;
            }
        }
        public string SmtpServerNameOrIp
        {
            get { return Settings.Default.mailer_smtp_server; }
            set
            {
                if (Equals(SmtpServerNameOrIp, value))
                { return; }
                Settings.Default.mailer_smtp_server = value;
                _IsMailerSettingsDirty = true;
            }
        }
        /// <summary>
        /// Stored as ushort. In the default unchecked context the cast wraps out-of-range input:
        /// 70000 is stored as 4464 and -1 as 65535. Because the getter then differs from what was
        /// set, setting 70000 again writes again.
        /// </summary>
        public int SmtpPort
        {
            get { return Settings.Default.mailer_smtp_port; }
            set
            {
                if (Equals(SmtpPort, value))
                { return; }
                Settings.Default.mailer_smtp_port = (ushort)value;
                _IsMailerSettingsDirty = true;
            }
        }
        public string SmtpUserName
        {
            get { return Settings.Default.mailer_user; }
            set
            {
                if (Equals(SmtpUserName, value))
                { return; }
                Settings.Default.mailer_user = value;
                _IsMailerSettingsDirty = true;
            }
        }
        /// <summary>
        /// Every read unprotects the stored text through DataProtector. The setter compares
        /// protected text with protected text, not the plain passwords.
        /// </summary>
        public SecureString SmtpUserPassword
        {
            get { return GetSecureStringFromProtectedString(Settings.Default.mailer_password); }
            set
            {
                var value_str = GetProtectedStringFromSecureString(value);
                if (Equals(value_str, Settings.Default.mailer_password))
                { return; }
                Settings.Default.mailer_password = value_str;
                _IsMailerSettingsDirty = true;
            }
        }
        public string SenderAddress
        {
            get { return Settings.Default.mailer_sender_address; }
            set
            {
                if (Equals(SenderAddress, value))
                { return; }
                Settings.Default.mailer_sender_address = value;
                _IsMailerSettingsDirty = true;
            }
        }
        public string SenderName
        {
            get { return Settings.Default.mailer_sender_name; }
            set
            {
                if (Equals(SenderName, value))
                { return; }
                Settings.Default.mailer_sender_name = value;
                _IsMailerSettingsDirty = true;
            }
        }

        /// <remarks>Number of elements may be changed in future</remarks>
        public IList<string> RecipientsList
        {
            get
            {
                // Always returns exactly five entries, padded with empty strings. Stored "a;b"
                // gives [a, b, "", "", ""]; an empty stored string splits to one "" and gives five
                // empties; any entries after the fifth are dropped. The list is newly built on
                // each read, so editing it does not change the store.
                var values = new List<string>(5) {string.Empty, string.Empty, string.Empty, string.Empty, string.Empty};
                int entryCount = 0;
                foreach (var email in Settings.Default.mailer_recipients.Split(';').Take(5))
                {
                    values[entryCount] = email;
                    entryCount++;
                }
                return values;
            }
            set
            {
                // Only the first five entries are joined. Writing back the padded list read from
                // "a;b" joins to "a;b;;;", which differs from "a;b". That round trip therefore
                // stores the padded form and marks the mailer group dirty.
                var value_str = string.Join(';', value.Take(5));
                if(Equals(Settings.Default.mailer_recipients, value_str))
                { return; }
                Settings.Default.mailer_recipients = value_str;
                _IsMailerSettingsDirty = true;
            }
        }
        public bool IsActivated
        {
            get { return Settings.Default.mailer_enabled; }
            set
            {
                if (Equals(IsActivated, value))
                { return; }
                Settings.Default.mailer_enabled = value;
                _IsMailerSettingsDirty = true;
            }
        }

        /// <summary>
        /// The setter refreshes UiCulture immediately, before any save. The culture change event
        /// still waits for SaveSettings.
        /// </summary>
        public string UiCultureCode
        {
            get { return Settings.Default.general_language; }
            set
            {
                if (Equals(UiCultureCode, value))
                { return; }
                Settings.Default.general_language = value;
                _IsUiCultureSettingsDirty = true;
                UiCulture = GetCultureInfoByCultureCode(value);
            }
        }

        /// <summary>
        /// Starts as the installed UI culture; only LoadSettings and the UiCultureCode setter
        /// change it.
        /// </summary>
        public CultureInfo UiCulture { get; private set; } = CultureInfo.InstalledUICulture;

        /// <summary>
        /// External tool paths are stored as given, with no check that the files exist. A change
        /// raises OnExternalToolsSettingsChanged on save.
        /// </summary>
        public string FTPClientPath
        {
            get => Settings.Default.ext_appl_ftp_client;
            set
            {
                if (Equals(FTPClientPath, value))
                {
                    return;
                }

                Settings.Default.ext_appl_ftp_client = value;
                _IsExternalToolsSettingsDirty = true;
            }
        }

        public string VNCViewerPath
        {
            get => Settings.Default.ext_appl_vnc_viewer;
            set
            {
                if (Equals(VNCViewerPath, value))
                {
                    return;
                }

                Settings.Default.ext_appl_vnc_viewer = value;
                _IsExternalToolsSettingsDirty = true;
            }
        }

        /// <summary>
        /// Each OPC UA member marks the OPC UA group, so any change raises OnOpcUaSettingsChanged
        /// on the next successful save.
        /// </summary>
        public bool IsOpcUaServerEnabled
        {
            get => Settings.Default.opc_ua_server_enabled;
            set
            {
                if (Equals(IsOpcUaServerEnabled, value))
                {
                    return;
                }

                Settings.Default.opc_ua_server_enabled = value;
                _IsOpcUaSettingsDirty = true;
            }
        }

        /// <summary>
        /// Stored as an int with no range check, unlike SmtpPort, which is narrowed to ushort.
        /// </summary>
        public int OpcUaServerPort
        {
            get => Settings.Default.opc_ua_server_port;
            set
            {
                if (Equals(OpcUaServerPort, value))
                {
                    return;
                }

                Settings.Default.opc_ua_server_port = value;
                _IsOpcUaSettingsDirty = true;
            }
        }

        public string OpcUaServerUsername
        {
            get => Settings.Default.opc_ua_server_username;
            set
            {
                if (Equals(OpcUaServerUsername, value))
                {
                    return;
                }

                Settings.Default.opc_ua_server_username = value;
                _IsOpcUaSettingsDirty = true;
            }
        }

        /// <summary>
        /// Uses the same protect-and-compare path as SmtpUserPassword, so only a change in the
        /// protected text marks the group dirty.
        /// </summary>
        public SecureString OpcUaServerPassword
        {
            get => GetSecureStringFromProtectedString(Settings.Default.opc_ua_server_password);
            set
            {
                var value_str = GetProtectedStringFromSecureString(value);
                if (Equals(value_str, Settings.Default.opc_ua_server_password))
                {
                    return;
                }

                Settings.Default.opc_ua_server_password = value_str;
                _IsOpcUaSettingsDirty = true;
            }
        }

        /// <summary>
        /// The two password properties convert between SecureString and stored text only through
        /// these helpers, which both delegate to DataProtector.
        /// </summary>
        private static SecureString GetSecureStringFromProtectedString(string protectedString)
        {
            return DataProtector.Unprotect(protectedString);
        }
        private static string GetProtectedStringFromSecureString(SecureString secureString)
        {
            return DataProtector.Protect(secureString);
        }

        /// <summary>
        /// Maps a two-letter language code to a culture. A null code, or a code no culture matches,
        /// yields the installed UI culture. A match whose language equals the installed UI language
        /// also yields the installed culture, keeping its region. Example: with en-GB installed,
        /// "en" returns en-GB rather than the first en-* culture in the list. For any other
        /// language, the first specific culture in enumeration order wins.
        /// </summary>
        private static CultureInfo GetCultureInfoByCultureCode(string code)
        {
            if (code is null)
            {
                return CultureInfo.InstalledUICulture;
            }

            // Only the language part is compared. A full code such as "de-DE" becomes "DE-DE",
            // never equals a two-letter name, and so falls back to the installed culture.
            var currentConfiguredCultureCode = code.ToUpperInvariant();
            var matchingCultureOrNull = CultureInfo.GetCultures(CultureTypes.SpecificCultures | CultureTypes.InstalledWin32Cultures)
                .FirstOrDefault(ci => ci.TwoLetterISOLanguageName.ToUpperInvariant() == currentConfiguredCultureCode);
            if (matchingCultureOrNull == null)
            {
                return CultureInfo.InstalledUICulture;
            }

            if (matchingCultureOrNull.TwoLetterISOLanguageName.Equals(CultureInfo.InstalledUICulture.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase))
            {
                return CultureInfo.InstalledUICulture;
            }

            return matchingCultureOrNull;
        }
    }

    /// <summary>
    /// Inside this class the nested enum Type hides System.Type, so _Type and the constructor
    /// parameter refer to the enum.
    /// </summary>
    [Serializable]
    public class SettingsException : Exception
    {
        /// <summary>
        /// Defaults to Unknown. Only the constructor taking a Type sets it, and that constructor
        /// passes no message to the base.
        /// </summary>
        private Type _Type = Type.Unknown;

        public enum Type
        {
            SaveError,
            LoadError,
            Unknown
        }

        public SettingsException()
        { }
        public SettingsException(Type type)
        {
            _Type = type;
        }

        public SettingsException(string message) : base(message)
        { }
        public SettingsException(string message, Exception inner) : base(message, inner)
        { }
        /// <summary>
        /// Constructor for the serialization pattern that goes with [Serializable]; it hands the
        /// stored data to the base Exception.
        /// </summary>
        protected SettingsException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context)
        { }
    }
}
