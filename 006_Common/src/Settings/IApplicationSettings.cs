/*
 * Defines the contract for application-wide settings: one accessor per settings area (trend,
 * mailer, culture, external tools, OPC UA) plus general paths and values. Each area is paired with
 * its own change event. The events carry no arguments, so a subscriber rereads the matching
 * property after being notified. LoadSettings and SaveSettings are the only persistence calls the
 * contract exposes, and each reports its outcome as a bool.
 */
using System;

namespace Common.Settings
{
    /// <summary>
    /// Application settings for general application settings (ie. independent of current system configuration settings).
    /// Only editable through the settings dialog.
    /// </summary>
    public interface IApplicationSettings
    {
        /// <summary>
        /// A separate event per area lets a listener react only to the area it depends on.
        /// </summary>
        event Action OnGeneralSettingsChanged;

        event Action OnUiCultureSettingsChanged;

        event Action OnTrendSystemsSettingsChanged;
        event Action OnMailerSettingsChanged;
        event Action OnExternalToolsSettingsChanged;
        event Action OnOpcUaSettingsChanged;

        ITrendSystemSettings TrendSystemSettings { get; }

        IMailerSettings MailerSettings { get; }

        ICultureSettings CultureSettings { get; }

        IExternalToolsSettings ExternalToolsSettings { get; }

        IOpcUaSettings OpcUaSettings { get; }

        /// <summary>
        /// Full path of the log files directory.
        /// </summary>
        string LogFilesDirectory { get; set; }

        /// <summary>
        /// Full path of the directory where the exported error logs will be stored.
        /// Includes the trailing backslash indicating the directory path.
        /// </summary>
        string DefaultErrorLogsExportDirectory { get; set; }

        /// <summary>
        /// Full path of the directory where the exported system configuration backup will be stored.
        /// Includes the trailing backslash indicating the directory path.
        /// </summary>
        string DefaultSystemConfigurationExportDirectory { get; set; }

        string ExportFileNamePattern { get; set; }

        /// <summary>
        /// Defines after how many days an already acknowledged license notification 
        /// may reappear if it is still in its validity period.
        /// </summary>
        int AcknowledgedSoftwareLicenseExpiryDays { get; set; }

        bool SaveSettings();

        bool LoadSettings();
    }
}
