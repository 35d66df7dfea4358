/*
 * The application's user settings, kept per user in the user.config file of
 * ApplicationSettingsBase: read through Settings.Default, written back with Save(), reloaded with
 * Reload() and carried over from a previous version with Upgrade().
 */
using System.Configuration;

namespace Visualization.App.Properties
{
    /// <summary>
    /// Each property reads and writes its value through the base indexer under its own name,
    /// unboxed to the declared type. The DefaultSettingValue text is converted to that type when no
    /// stored value exists. Renaming a property changes its key, so a value stored under the old
    /// name is no longer read.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Created once at type initialisation and wrapped by Synchronized, so all callers share
        /// one instance whose members are synchronized across threads.
        /// </summary>
        private static readonly Settings DEFAULT_INSTANCE = (Settings)Synchronized(new Settings());

        public static Settings Default => DEFAULT_INSTANCE;

        /// <summary>
        /// Defaults to true, so a user without a stored value starts with the flag set until code
        /// writes false and saves.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool is_update_required
        {
            // The cast unboxes the stored object, so it relies on the settings system returning a
            // bool for a bool property.
            get => (bool)this[nameof(is_update_required)];
            // Setting a value changes only the in-memory copy held by the base class; without
            // Save() it is lost when the process ends.
            set => this[nameof(is_update_required)] = value;
        }

        /// <summary>
        /// This and the next three path settings default to an empty string; the setter stores any
        /// text unchecked.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string general_log_path
        {
            get => (string)this[nameof(general_log_path)];
            set => this[nameof(general_log_path)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string general_default_error_logs_path
        {
            get => (string)this[nameof(general_default_error_logs_path)];
            set => this[nameof(general_default_error_logs_path)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string general_default_sys_config_export_path
        {
            get => (string)this[nameof(general_default_sys_config_export_path)];
            set => this[nameof(general_default_sys_config_export_path)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string general_default_trend_path
        {
            get => (string)this[nameof(general_default_trend_path)];
            set => this[nameof(general_default_trend_path)] = value;
        }

        /// <summary>
        /// The default is stored as this literal text; the $-delimited parts are not interpreted
        /// here but by whatever code reads the pattern.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("$DT$ $CONN_NAME$")]
        public string general_export_filename_pattern
        {
            get => (string)this[nameof(general_export_filename_pattern)];
            set => this[nameof(general_export_filename_pattern)] = value;
        }

        /// <summary>
        /// "en" is the ISO 639-1 code for English.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("en")]
        public string general_language
        {
            get => (string)this[nameof(general_language)];
            set => this[nameof(general_language)] = value;
        }

        /// <summary>
        /// Defaults to -1; no range is enforced, so any int can be saved.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("-1")]
        public int acknowledged_license_expiry_days
        {
            get => (int)this[nameof(acknowledged_license_expiry_days)];
            set => this[nameof(acknowledged_license_expiry_days)] = value;
        }

        /// <summary>
        /// Kept as a plain int with a default of 1000, unlike the duration settings below, which
        /// are stored as TimeSpan.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("1000")]
        public int trendsystem_request_interval
        {
            get => (int)this[nameof(trendsystem_request_interval)];
            set => this[nameof(trendsystem_request_interval)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string trend_auto_export_path
        {
            get => (string)this[nameof(trend_auto_export_path)];
            set => this[nameof(trend_auto_export_path)] = value;
        }

        /// <summary>
        /// The default text "30.00:00:00" is in TimeSpan's d.hh:mm:ss form and parses as 30 days.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("30.00:00:00")]
        public global::System.TimeSpan trend_cache_max_age
        {
            get => (global::System.TimeSpan)this[nameof(trend_cache_max_age)];
            set => this[nameof(trend_cache_max_age)] = value;
        }

        /// <summary>
        /// A long defaulting to 1024; the unit is not fixed by this class.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("1024")]
        public long trend_cache_max_size
        {
            get => (long)this[nameof(trend_cache_max_size)];
            set => this[nameof(trend_cache_max_size)] = value;
        }

        /// <summary>
        /// Stored as an int defaulting to 0 rather than as an enum, so the settings file holds the
        /// number.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int trend_last_used_export_mode
        {
            get => (int)this[nameof(trend_last_used_export_mode)];
            set => this[nameof(trend_last_used_export_mode)] = value;
        }

        /// <summary>
        /// Without a day part, "01:00:00" parses as one hour.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("01:00:00")]
        public global::System.TimeSpan trend_last_used_export_interval
        {
            get => (global::System.TimeSpan)this[nameof(trend_last_used_export_interval)];
            set => this[nameof(trend_last_used_export_interval)] = value;
        }

        /// <summary>
        /// Off by default; the two durations that follow keep their values even while it is off.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool trend_auto_export_on_error
        {
            get => (bool)this[nameof(trend_auto_export_on_error)];
            set => this[nameof(trend_auto_export_on_error)] = value;
        }

        /// <summary>
        /// "00:10:00" is ten minutes.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("00:10:00")]
        public global::System.TimeSpan trend_auto_export_on_error_before
        {
            get => (global::System.TimeSpan)this[nameof(trend_auto_export_on_error_before)];
            set => this[nameof(trend_auto_export_on_error_before)] = value;
        }

        /// <summary>
        /// "00:05:00" is five minutes.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("00:05:00")]
        public global::System.TimeSpan trend_auto_export_on_error_after
        {
            get => (global::System.TimeSpan)this[nameof(trend_auto_export_on_error_after)];
            set => this[nameof(trend_auto_export_on_error_after)] = value;
        }

        /// <summary>
        /// Off by default; the mailer settings below keep their values whether or not it is on.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool mailer_enabled
        {
            get => (bool)this[nameof(mailer_enabled)];
            set => this[nameof(mailer_enabled)] = value;
        }

        /// <summary>
        /// Defaults to the text "immediately"; no other values are declared in this class.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("immediately")]
        public string mailer_type
        {
            get => (string)this[nameof(mailer_type)];
            set => this[nameof(mailer_type)] = value;
        }

        /// <summary>
        /// With the defaults, this setting and mailer_time_to span from midnight to 23:59 of the
        /// same day.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("00:00:00")]
        public global::System.TimeSpan mailer_time_from
        {
            get => (global::System.TimeSpan)this[nameof(mailer_time_from)];
            set => this[nameof(mailer_time_from)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("23:59:00")]
        public global::System.TimeSpan mailer_time_to
        {
            get => (global::System.TimeSpan)this[nameof(mailer_time_to)];
            set => this[nameof(mailer_time_to)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string mailer_smtp_server
        {
            get => (string)this[nameof(mailer_smtp_server)];
            set => this[nameof(mailer_smtp_server)] = value;
        }

        /// <summary>
        /// A ushort holds 0 to 65535, the whole TCP port range, so an out-of-range port cannot be
        /// stored; 25 is the standard SMTP port.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("25")]
        public ushort mailer_smtp_port
        {
            get => (ushort)this[nameof(mailer_smtp_port)];
            set => this[nameof(mailer_smtp_port)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string mailer_user
        {
            get => (string)this[nameof(mailer_user)];
            set => this[nameof(mailer_user)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string mailer_password
        {
            get => (string)this[nameof(mailer_password)];
            set => this[nameof(mailer_password)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string mailer_sender_address
        {
            get => (string)this[nameof(mailer_sender_address)];
            set => this[nameof(mailer_sender_address)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string mailer_sender_name
        {
            get => (string)this[nameof(mailer_sender_name)];
            set => this[nameof(mailer_sender_name)] = value;
        }

        /// <summary>
        /// One string; splitting it into several recipients, if any, is up to the code that reads
        /// it.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string mailer_recipients
        {
            get => (string)this[nameof(mailer_recipients)];
            set => this[nameof(mailer_recipients)] = value;
        }

        /// <summary>
        /// Both external application settings default to an empty string.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ext_appl_ftp_client
        {
            get => (string)this[nameof(ext_appl_ftp_client)];
            set => this[nameof(ext_appl_ftp_client)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ext_appl_vnc_viewer
        {
            get => (string)this[nameof(ext_appl_vnc_viewer)];
            set => this[nameof(ext_appl_vnc_viewer)] = value;
        }

        /// <summary>
        /// The OPC UA server settings follow: disabled by default, with an empty user name and
        /// password.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool opc_ua_server_enabled
        {
            get => (bool)this[nameof(opc_ua_server_enabled)];
            set => this[nameof(opc_ua_server_enabled)] = value;
        }

        /// <summary>
        /// 4840 is the port registered for OPC UA.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("4840")]
        public int opc_ua_server_port
        {
            get => (int)this[nameof(opc_ua_server_port)];
            set => this[nameof(opc_ua_server_port)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string opc_ua_server_username
        {
            get => (string)this[nameof(opc_ua_server_username)];
            set => this[nameof(opc_ua_server_username)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string opc_ua_server_password
        {
            get => (string)this[nameof(opc_ua_server_password)];
            set => this[nameof(opc_ua_server_password)] = value;
        }
    }
}
