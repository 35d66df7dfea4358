/*
 * Backs the settings screen. On resume it copies application settings, the language list,
 * connection entries and license state from the settings model and services into bindable
 * properties. On save it writes them back, persists them and reloads. Property setters normalize
 * input as it arrives: full paths, a default file pattern, clamped minutes and a start/end mail
 * window. Commands are built lazily on first access and cached in their backing fields. License
 * changes go only to a temporary handler until SaveAsync moves or deletes them on the real
 * handler. OnResumeAsync subscribes to the model's language-flag event and OnSuspendAsync removes
 * it, so the two must alternate.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using Common.Settings;
using Common.Shortcut;
using Common.Util;
using Communication.Common.Data;
using GalaSoft.MvvmLight.Ioc;
using Plugin.OPC.Server.Configuration;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.History;
using Visualization.App.Model.History.Dao;
using Visualization.App.Model.Plugins.OpcServer;
using Visualization.App.Model.Settings;
using Visualization.App.Utils;
using Visualization.App.ViewModel.Dialog.Generic;
using Visualization.App.ViewModel.Helper;
using DialogResult = CDE.MVVM.Navigation.DialogResult;

namespace Visualization.App.ViewModel.Settings
{
  /// <summary>
  /// View model for the settings page; its state lives in the backing fields below and is refreshed
  /// from the model by LoadSettingsAsync, both on resume and after every save.
  /// </summary>
  internal class SettingsViewModel : BaseViewModel
  {
    /// <summary>
    /// Resource keys passed to the language manager to fetch the subject and body of the SMTP test
    /// mail.
    /// </summary>
    private const string RES_KEY_EMAIL_TEST_SUBJECT = "EMAIL_TEST_SUBJECT";
    private const string RES_KEY_EMAIL_TEST_BODY = "EMAIL_TEST_BODY";

    private readonly ISettingsModel _Model;
    private readonly IConnectionEntriesModel _ConnectionEntryModel;
    private readonly Model.Common.Localization.ILanguageManager _LanguageManager;
    /// <summary>
    /// Staging license handler: loading or deleting a license in the dialog only touches this
    /// instance, and SaveAsync later transfers or deletes on _ActualSoftwareLicenseHandler.
    /// </summary>
    private readonly TemporarySoftwareLicenseHandler _TempSoftwareLicenseHandler;
    private readonly ISoftwareLicenseHandler _ActualSoftwareLicenseHandler;

    /// <summary>
    /// Held by reference; the instance must come from AvailableLanguages, which GetSelectedLanguage
    /// guarantees when settings load.
    /// </summary>
    private LocalizedItem<Language> _BackingFieldSelectedLanguage;

    private IList<LocalizedItem<Language>> _BackingFieldAvailableLanguages = new List<LocalizedItem<Language>>(0);

    private bool _BackingFieldIsLanguageChangeable;

    private string _BackingFieldLogFilesDirectory;

    private string _BackingFieldDefaultTrendExportDirectory;

    private string _BackingFieldDefaultErrorLogsExportDirectory;

    private string _BackingFieldDefaultSystemConfigurationExportDirectory;

    /// <summary>
    /// Starts empty and is filled by LoadSettingsAsync through the FileNamingPattern setter, so a
    /// blank stored pattern arrives here as the default pattern.
    /// </summary>
    private string _BackingFieldFileNamingPattern = string.Empty;

    private string _BackingFieldTrendAutoExportDirectory;

    private bool _IsTrendAutoExportOnErrorEnabled;

    private double _TrendAutoExportOnErrorIncludeBefore;

    private double _TrendAutoExportOnErrorIncludeAfter;

    private DateTime _BackingFieldMailNotificationWindowStart;

    private DateTime _BackingFieldMailNotificationWindowEnd;

    /// <summary>
    /// Tri-state test outcome: null while idle or running, true on success, false on failure with a
    /// message in _BackingFieldTestEmailResultErrorMessage.
    /// </summary>
    private bool? _BackingFieldTestEmailResult;

    private string _BackingFieldTestEmailResultErrorMessage = string.Empty;

    private string _BackingFieldFtpClientPath;

    private string _BackingFieldVncViewerPath;

    private bool _IsOpcUaServerEnabled;
    /// <summary>
    /// Port used both for saving and for building OpcUaServerUrl, which is why its setter also
    /// notifies the URL.
    /// </summary>
    private int _OpcUaServerPort;
    private string _OpcUaServerUsername;
    private SecureString _OpcUaServerPassword;

    /// <summary>
    /// Set only when a license file is picked; SaveAsync treats a non-blank value as the signal to
    /// store the staged license.
    /// </summary>
    private string _LicenseFilePath;
    private string _BackingFieldLicenseInfoMessage;

    /// <summary>
    /// One view model per stored history entry; rebuilt by ReloadConnectionHistoryAsync and written
    /// back by SaveAsync.
    /// </summary>
    public ObservableCollection<ConnectionEntryViewModel> ConnectionHistoryEntries { get; } = new ObservableCollection<ConnectionEntryViewModel>();

    /// <summary>
    /// Subset of entries marked for autostart; on save each history entry's IsAutostart flag
    /// follows membership in this collection.
    /// </summary>
    public ObservableCollection<ConnectionEntryViewModel> AutoStartEntries { get; } = new ObservableCollection<ConnectionEntryViewModel>();

    /// <summary>
    /// Initial severity before UpdateLicenseProperties runs on resume.
    /// </summary>
    private Severity _BackingFieldLicenseInfoMessageSeverity = Severity.Warning;

    /// <summary>
    /// Command backing fields stay null until the matching property is first read, then hold the
    /// one cached instance.
    /// </summary>
    private IAsyncCommand _BackingFieldSelectLogFilesDirectoryDialogCommand;

    private IAsyncCommand _BackingFieldSelectErrorLogsExportDirectoryDialogCommand;

    private IAsyncCommand _BackingFieldSelectSystemConfigurationExportDirectoryDialogCommand;

    private IAsyncCommand _BackingFieldSelectTrendExportDirectoryDialogCommand;

    private IAsyncCommand _BackingFieldSelectTrendAutoExportDirectoryDialogCommand;

    private IAsyncCommand _BackingFieldTestSmtpServerConnectionCommand;

    private IAsyncCommand _BackingFieldSelectFtpClientPathDialogCommand;

    private IAsyncCommand _BackingFieldSelectVncClientPathDialogCommand;

    private IAsyncCommand<ConnectionEntryViewModel> _BackingFieldAddAutostartEntryCommand;
    private IAsyncCommand<ConnectionEntryViewModel> _BackingFieldRemoveAutoStartEntryCommand;
    private IAsyncCommand<ConnectionEntryViewModel> _BackingFieldCreateDesktopShortcutCommand;

    private IAsyncCommand _BackingFieldOpenLicenseFileDialogCommand;

    private IAsyncCommand _BackingFieldDeleteLicenseCommand;

    private IAsyncCommand _BackingFieldSaveCommand;

    private IAsyncCommand _BackingFieldReturnCommand;

    private IAsyncCommand _BackingFieldCopyOpcUaServerUrlCommand;

    public SettingsViewModel()
    {
      // The temporary handler is created here, while the real handler, model, connection-entry
      // model and language manager are resolved from SimpleIoc, so those registrations must exist
      // before this view model is constructed.
      _TempSoftwareLicenseHandler = new TemporarySoftwareLicenseHandler(true);
      _ActualSoftwareLicenseHandler = SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>();
      _Model = SimpleIoc.Default.GetInstance<ISettingsModel>();
      _ConnectionEntryModel = SimpleIoc.Default.GetInstance<IConnectionEntriesModel>();
      _LanguageManager = SimpleIoc.Default.GetInstance<Model.Common.Localization.ILanguageManager>();
    }

    /// <summary>
    /// Raised by ReturnCommand; nothing is saved when it fires.
    /// </summary>
    public event Action SettingsCloseButtonPressed;

    public LocalizedItem<Language> SelectedLanguage
    {
      get => _BackingFieldSelectedLanguage;
      set
      {
        // Reference comparison, so a different item with the same language still counts as a
        // change and raises the notification.
        if (ReferenceEquals(_BackingFieldSelectedLanguage, value))
        {
          return;
        }

        _BackingFieldSelectedLanguage = value;
        RaisePropertyChanged(nameof(SelectedLanguage));
      }
    }

    public IList<LocalizedItem<Language>> AvailableLanguages
    {
      get => _BackingFieldAvailableLanguages;
      private set
      {
        // Lists compare by reference here, so each reload in LoadSettingsAsync, which builds a new
        // list, raises a notification.
        if (Equals(_BackingFieldAvailableLanguages, value))
        {
          return;
        }

        _BackingFieldAvailableLanguages = value;
        RaisePropertyChanged(nameof(AvailableLanguages));
      }
    }

    public bool IsLanguageChangeable
    {
      get => _BackingFieldIsLanguageChangeable;
      private set
      {
        if (_BackingFieldIsLanguageChangeable == value)
        {
          return;
        }

        _BackingFieldIsLanguageChangeable = value;
        RaisePropertyChanged(nameof(IsLanguageChangeable));
      }
    }

    public string LogFilesDirectory
    {
      get => _BackingFieldLogFilesDirectory;

      set
      {
        if (_BackingFieldLogFilesDirectory == value)
        {
          return;
        }

        // Only a path that TryGetFullPath accepts is stored, as its full form; otherwise the field
        // keeps its old value.
        if (SettingsModel.TryGetFullPath(value, out var fullPath))
        {
          _BackingFieldLogFilesDirectory = fullPath;
        }

        // Notification is raised whether or not the value was accepted, so a rejected entry reads
        // back as the previous path.
        RaisePropertyChanged(nameof(LogFilesDirectory));
      }
    }

    public string DefaultTrendExportDirectory
    {
      get => _BackingFieldDefaultTrendExportDirectory;

      set
      {
        if (_BackingFieldDefaultTrendExportDirectory == value)
        {
          return;
        }

        if (SettingsModel.TryGetFullPath(value, out var fullPath))
        {
          _BackingFieldDefaultTrendExportDirectory = fullPath;
        }

        // Same accept-or-keep rule as LogFilesDirectory: only a resolvable path replaces the
        // stored one.
        RaisePropertyChanged(nameof(DefaultTrendExportDirectory));
      }
    }

    public string DefaultErrorLogsExportDirectory
    {
      get => _BackingFieldDefaultErrorLogsExportDirectory;

      set
      {
        if (_BackingFieldDefaultErrorLogsExportDirectory == value)
        {
          return;
        }

        if (SettingsModel.TryGetFullPath(value, out var fullPath))
        {
          _BackingFieldDefaultErrorLogsExportDirectory = fullPath;
        }

        RaisePropertyChanged(nameof(DefaultErrorLogsExportDirectory));
      }
    }

    public string DefaultSystemConfigurationExportDirectory
    {
      get => _BackingFieldDefaultSystemConfigurationExportDirectory;

      set
      {
        if (_BackingFieldDefaultSystemConfigurationExportDirectory == value)
        {
          return;
        }

        if (SettingsModel.TryGetFullPath(value, out var fullPath))
        {
          _BackingFieldDefaultSystemConfigurationExportDirectory = fullPath;
        }

        RaisePropertyChanged(nameof(DefaultSystemConfigurationExportDirectory));
      }
    }

    public string FileNamingPattern
    {
      get => _BackingFieldFileNamingPattern;

      set
      {
        // Blank or whitespace input falls back to the default pattern and always raises a
        // notification, even when the default was already set.
        if (string.IsNullOrWhiteSpace(value))
        {
          _BackingFieldFileNamingPattern = "$BOILER_PNR$_$DT$"; // Set to default pattern when user removes everything
        }
        else
        {
          // Non-blank values skip storage and notification when equal to the current pattern.
          if (Equals(_BackingFieldFileNamingPattern, value))
          {
            return;
          }

          _BackingFieldFileNamingPattern = value;
        }

        RaisePropertyChanged(nameof(FileNamingPattern));
      }
    }

    public string TrendAutoExportDirectory
    {
      get => _BackingFieldTrendAutoExportDirectory;

      set
      {
        if (_BackingFieldTrendAutoExportDirectory == value)
        {
          return;
        }

        // Same accept-or-keep rule as LogFilesDirectory for the automatic trend export folder.
        if (SettingsModel.TryGetFullPath(value, out var fullPath))
        {
          _BackingFieldTrendAutoExportDirectory = fullPath;
        }

        RaisePropertyChanged(nameof(TrendAutoExportDirectory));
      }
    }

    /// <summary>
    /// Stored in hours: loaded from TotalHours and saved through TimeSpan.FromHours.
    /// </summary>
    public double TrendMaxCacheAge { get; set; }

    /// <summary>
    /// Minute view of TrendMaxCacheAge: 2 hours reads as 120, and writing 90 stores 1.5 hours.
    /// </summary>
    public double TrendMaxCacheAgeInMinutes
    {
      get => TrendMaxCacheAge * 60;
      set => TrendMaxCacheAge = value / 60;
    }

    /// <summary>
    /// Cache limit in megabytes; SaveAsync rounds it to a whole number with Convert.ToInt64.
    /// </summary>
    public double TrendMaxCacheSizeMb { get; set; }

    public bool IsTrendAutoExportOnErrorEnabled
    {
      get => _IsTrendAutoExportOnErrorEnabled;
      set
      {
        if (_IsTrendAutoExportOnErrorEnabled == value)
        {
          return;
        }

        _IsTrendAutoExportOnErrorEnabled = value;
        RaisePropertyChanged(nameof(IsTrendAutoExportOnErrorEnabled));
      }
    }

    public double TrendAutoExportOnErrorIncludeBefore
    {
      get => _TrendAutoExportOnErrorIncludeBefore;
      set
      {
        // Differences under half a minute count as no change: from 5, setting 5.3 is ignored while
        // 5.6 is stored.
        if (Math.Abs(_TrendAutoExportOnErrorIncludeBefore - value) < 0.5)
        {
          // No need of changing the value
          return;
        }

        // Negative input is clamped to zero before storing, so from 5 a value of -3 stores 0; from
        // 0 a value of -0.3 is already swallowed by the threshold above.
        if (value < 0)
        {
          value = 0;
        }

        _TrendAutoExportOnErrorIncludeBefore = value;
        RaisePropertyChanged(nameof(TrendAutoExportOnErrorIncludeBefore));
      }
    }

    public double TrendAutoExportOnErrorIncludeAfter
    {
      get => _TrendAutoExportOnErrorIncludeAfter;
      set
      {
        // Same half-minute threshold and zero clamp as TrendAutoExportOnErrorIncludeBefore.
        if (Math.Abs(_TrendAutoExportOnErrorIncludeAfter - value) < 0.5)
        {
          // No need of changing the value
          return;
        }

        if (value < 0)
        {
          value = 0;
        }

        _TrendAutoExportOnErrorIncludeAfter = value;
        RaisePropertyChanged(nameof(TrendAutoExportOnErrorIncludeAfter));
      }
    }

    /// <summary>
    /// Plain auto-properties from here to the recipients raise no change notification; their values
    /// only flow in on load and out on save.
    /// </summary>
    public bool IsMailNotificationServiceEnabled { get; set; }

    public DateTime MailNotificationWindowStart
    {
      get => _BackingFieldMailNotificationWindowStart;
      set
      {
        if (_BackingFieldMailNotificationWindowStart == value)
        {
          return;
        }

        _BackingFieldMailNotificationWindowStart = value;
        RaisePropertyChanged(nameof(MailNotificationWindowStart));

        // Ensure value correctness
        if (_BackingFieldMailNotificationWindowStart > MailNotificationWindowEnd)
        {
          // Keeps start at or before end by moving end one hour past the new start through its
          // property, e.g. start 18:00 with end 17:00 makes end 19:00.
          MailNotificationWindowEnd = _BackingFieldMailNotificationWindowStart.AddHours(1);
        }
      }
    }

    public DateTime MailNotificationWindowEnd
    {
      get => _BackingFieldMailNotificationWindowEnd;
      set
      {
        if (_BackingFieldMailNotificationWindowEnd == value)
        {
          return;
        }

        _BackingFieldMailNotificationWindowEnd = value;
        RaisePropertyChanged(nameof(MailNotificationWindowEnd));

        // Ensure value correctness
        if (_BackingFieldMailNotificationWindowEnd < _BackingFieldMailNotificationWindowStart)
        {
          // If the new end lies before start, start is moved back one hour through its backing
          // field, e.g. start 10:00 and end 09:30 gives start 09:00.
          _BackingFieldMailNotificationWindowStart = _BackingFieldMailNotificationWindowStart.AddHours(-1);
        }
      }
    }

    /// <summary>
    /// View-side mode, mapped to and from the settings enum by the two ConvertNotificationMode
    /// overloads.
    /// </summary>
    public TimespanBehaviour MailNotificationMode { get; set; }

    public string SmtpSenderName { get; set; }

    public string SmtpSenderAddress { get; set; }

    public string SmtpServer { get; set; }

    /// <summary>
    /// Kept as text for editing; the test command parses it with int.TryParse and SaveAsync parses
    /// it through a Uri.
    /// </summary>
    public string SmtpServerPort { get; set; }

    public string SmtpUserName { get; set; }

    public SecureString SmtpPassword { get; set; }

    public string MailNotificationRecipient1 { get; set; }

    public string MailNotificationRecipient2 { get; set; }

    public string MailNotificationRecipient3 { get; set; }

    public string MailNotificationRecipient4 { get; set; }

    public string MailNotificationRecipient5 { get; set; }

    /// <summary>
    /// The test command sets this to null first, then true or false; only null and true clear the
    /// error message.
    /// </summary>
    public bool? TestEmailResult
    {
      get => _BackingFieldTestEmailResult;
      set
      {
        if (_BackingFieldTestEmailResult == value)
        {
          return;
        }

        _BackingFieldTestEmailResult = value;
        // A false result leaves the message untouched, so callers set TestEmailResult to false
        // before writing the message.
        if (_BackingFieldTestEmailResult != false)
        {
          TestEmailResultErrorMessage = string.Empty;
        }

        RaisePropertyChanged(nameof(TestEmailResult));
      }
    }

    public string TestEmailResultErrorMessage
    {
      get => _BackingFieldTestEmailResultErrorMessage;
      set
      {
        if (_BackingFieldTestEmailResultErrorMessage == value)
        {
          return;
        }

        _BackingFieldTestEmailResultErrorMessage = value;
        RaisePropertyChanged(nameof(TestEmailResultErrorMessage));
      }
    }

    public string FtpClientPath
    {
      get => _BackingFieldFtpClientPath;
      set
      {
        if (_BackingFieldFtpClientPath == value)
        {
          return;
        }

        _BackingFieldFtpClientPath = value;
        RaisePropertyChanged(nameof(FtpClientPath));
      }
    }

    public string VncViewerPath
    {
      get => _BackingFieldVncViewerPath;
      set
      {
        if (_BackingFieldVncViewerPath == value)
        {
          return;
        }

        _BackingFieldVncViewerPath = value;
        RaisePropertyChanged(nameof(VncViewerPath));
      }
    }

    public bool IsOpcUaServerEnabled
    {
      get => _IsOpcUaServerEnabled;
      set
      {
        if (_IsOpcUaServerEnabled == value)
        {
          return;
        }

        _IsOpcUaServerEnabled = value;
        RaisePropertyChanged(nameof(IsOpcUaServerEnabled));
      }
    }

    public int OpcUaServerPort
    {
      get => _OpcUaServerPort;
      set
      {
        if (_OpcUaServerPort == value)
        {
          return;
        }

        _OpcUaServerPort = value;
        RaisePropertyChanged(nameof(OpcUaServerPort));
        // The URL is derived from the port, so both notifications are needed for bound views to
        // refresh.
        RaisePropertyChanged(nameof(OpcUaServerUrl));
      }
    }

    public string OpcUaServerUrl
    {
      get
      {
        // Built freshly on every read with the current port and the fixed suffix "visu".
        var settings = new OpcServerAddressSettings
        {
          ServerPort = OpcUaServerPort,
          UrlSuffix = "visu"
        };

        // Resolves the OPC UA plugin manager from the container on each call and lets it format
        // the URL.
        return SimpleIoc.Default.GetInstance<IOpcUaPluginManager>().GetServerUrl(settings);
      }
    }

    public string OpcUaServerUsername
    {
      get => _OpcUaServerUsername;
      set
      {
        if (_OpcUaServerUsername == value)
        {
          return;
        }

        _OpcUaServerUsername = value;
        RaisePropertyChanged(nameof(OpcUaServerUsername));
      }
    }

    public SecureString OpcUaServerPassword
    {
      get => _OpcUaServerPassword;
      set
      {
        if (ReferenceEquals(_OpcUaServerPassword, value))
        {
          return;
        }

        _OpcUaServerPassword = value;
        RaisePropertyChanged(nameof(OpcUaServerPassword));
      }
    }

    public string LicenseFilePath
    {
      get => _LicenseFilePath;
      set
      {
        if (_LicenseFilePath == value)
        {
          return;
        }

        _LicenseFilePath = value;
        RaisePropertyChanged(nameof(LicenseFilePath));
      }
    }

    public string LicenseInfoMessage
    {
      get => _BackingFieldLicenseInfoMessage;
      private set
      {
        if (_BackingFieldLicenseInfoMessage == value)
        {
          return;
        }

        _BackingFieldLicenseInfoMessage = value;
        RaisePropertyChanged(nameof(LicenseInfoMessage));
      }
    }

    public Severity LicenseInfoMessageSeverity
    {
      get => _BackingFieldLicenseInfoMessageSeverity;
      set
      {
        if (_BackingFieldLicenseInfoMessageSeverity == value)
        {
          return;
        }

        _BackingFieldLicenseInfoMessageSeverity = value;
        RaisePropertyChanged(nameof(LicenseInfoMessageSeverity));
      }
    }

    /// <summary>
    /// Exposes the staging handler, so views see the license as picked in the dialog rather than
    /// the one in force.
    /// </summary>
    public ISoftwareLicenseHandler SoftwareLicenseHandler => _TempSoftwareLicenseHandler;

    /// <summary>
    /// ToString(3) keeps major, minor and build; with no entry assembly the result is just "Version
    /// ".
    /// </summary>
    public static string ApplicationVersionString => "Version " + System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3);

    /// <summary>
    /// Refreshed at the end of each LoadSettingsAsync.
    /// </summary>
    public IReadOnlyList<ThirdPartySoftwareLicense> ThirdPartySoftwareLicenses { get; private set; }

    /// <summary>
    /// Lets the user pick the log folder, starting at the current one; the choice goes through the
    /// LogFilesDirectory setter and its path check.
    /// </summary>
    public IAsyncCommand SelectLogFilesDirectoryDialogCommand =>
        _BackingFieldSelectLogFilesDirectoryDialogCommand ?? (_BackingFieldSelectLogFilesDirectoryDialogCommand = new AsyncCommand(
            () =>
            {
              // Disposed when the lambda ends by the using declaration.
              using var folderBrowserDlg = new FolderBrowserDialog();
              folderBrowserDlg.ShowNewFolderButton = true;
              folderBrowserDlg.SelectedPath = LogFilesDirectory;
              if (folderBrowserDlg.ShowDialogCentered() == DialogResult.OK)
              {
                // Assigned only when the dialog returns OK; cancelling leaves the setting
                // unchanged.
                LogFilesDirectory = folderBrowserDlg.SelectedPath;
              }
            },
            this));

    /// <summary>
    /// Same folder-picker flow for the error-log export folder, feeding
    /// DefaultErrorLogsExportDirectory.
    /// </summary>
    public IAsyncCommand SelectErrorLogsExportDirectoryDialogCommand =>
      _BackingFieldSelectErrorLogsExportDirectoryDialogCommand ?? (_BackingFieldSelectErrorLogsExportDirectoryDialogCommand = new AsyncCommand(
        () =>
        {
          var folderBrowserDlg = new FolderBrowserDialog
          {
            ShowNewFolderButton = true,
            SelectedPath = DefaultErrorLogsExportDirectory
          };

          if (folderBrowserDlg.ShowDialogCentered() == DialogResult.OK)
          {
            DefaultErrorLogsExportDirectory = folderBrowserDlg.SelectedPath;
          }
        },
        this));

    /// <summary>
    /// Same folder-picker flow for the system configuration export folder.
    /// </summary>
    public IAsyncCommand SelectSystemConfigurationExportDirectoryDialogCommand =>
      _BackingFieldSelectSystemConfigurationExportDirectoryDialogCommand ?? (_BackingFieldSelectSystemConfigurationExportDirectoryDialogCommand = new AsyncCommand(
        () =>
        {
          var folderBrowserDlg = new FolderBrowserDialog
          {
            ShowNewFolderButton = true,
            SelectedPath = DefaultSystemConfigurationExportDirectory
          };

          if (folderBrowserDlg.ShowDialogCentered() == DialogResult.OK)
          {
            DefaultSystemConfigurationExportDirectory = folderBrowserDlg.SelectedPath;
          }
        },
        this));

    /// <summary>
    /// Same folder-picker flow for the default trend export folder.
    /// </summary>
    public IAsyncCommand SelectTrendExportDirectoryDialogCommand =>
        _BackingFieldSelectTrendExportDirectoryDialogCommand ?? (_BackingFieldSelectTrendExportDirectoryDialogCommand = new AsyncCommand(
            () =>
            {
              var folderBrowserDlg = new FolderBrowserDialog
              {
                ShowNewFolderButton = true,
                SelectedPath = DefaultTrendExportDirectory
              };

              if (folderBrowserDlg.ShowDialogCentered() == DialogResult.OK)
              {
                DefaultTrendExportDirectory = folderBrowserDlg.SelectedPath;
              }
            },
            this));

    /// <summary>
    /// Same folder-picker flow for the automatic trend export folder.
    /// </summary>
    public IAsyncCommand SelectTrendAutoExportDirectoryDialogCommand =>
        _BackingFieldSelectTrendAutoExportDirectoryDialogCommand ?? (_BackingFieldSelectTrendAutoExportDirectoryDialogCommand = new AsyncCommand(
            () =>
            {
              var folderBrowserDlg = new FolderBrowserDialog
              {
                ShowNewFolderButton = true,
                SelectedPath = TrendAutoExportDirectory
              };

              if (folderBrowserDlg.ShowDialogCentered() == DialogResult.OK)
              {
                TrendAutoExportDirectory = folderBrowserDlg.SelectedPath;
              }
            },
            this));

    /// <summary>
    /// Checks the SMTP fields in order (sender, server, port), stopping at the first problem with a
    /// localized error, and otherwise sends a test mail through the model.
    /// </summary>
    public IAsyncCommand TestSmtpServerConnectionCommand =>
        _BackingFieldTestSmtpServerConnectionCommand ?? (_BackingFieldTestSmtpServerConnectionCommand = new AsyncCommand(
            async () =>
            {
              // Resets the result, which also clears any old error message, before this run
              // starts.
              TestEmailResult = null;

              // Each early exit sets the result to false before writing the formatted message,
              // because the false state does not clear the message.
              if (string.IsNullOrEmpty(SmtpSenderAddress))
              {
                TestEmailResult = false;
                var error = ViewLocalizationManager.Instance.EMAIL_TEST_RESULT_ERROR_SENDER_EMPTY;
                TestEmailResultErrorMessage = string.Format(CultureInfo.InvariantCulture, ViewLocalizationManager.Instance.EMAIL_TEST_RESULT_ERROR, error);
                return;
              }

              if (string.IsNullOrEmpty(SmtpServer))
              {
                TestEmailResult = false;
                var error = ViewLocalizationManager.Instance.EMAIL_TEST_RESULT_ERROR_SMTP_SERVER_EMPTY;
                TestEmailResultErrorMessage = string.Format(CultureInfo.InvariantCulture, ViewLocalizationManager.Instance.EMAIL_TEST_RESULT_ERROR, error);
                return;
              }

              // The port must parse as an integer, e.g. "587" passes and "smtp" or an empty field
              // fails here.
              if (!int.TryParse(SmtpServerPort, out var smtpPort))
              {
                TestEmailResult = false;
                var error = ViewLocalizationManager.Instance.EMAIL_TEST_RESULT_ERROR_INVALID_PORT;
                TestEmailResultErrorMessage = string.Format(CultureInfo.InvariantCulture, ViewLocalizationManager.Instance.EMAIL_TEST_RESULT_ERROR, error);
                return;
              }

              // All five recipient fields are passed as they are, including empty ones; the
              // password is converted to plain text only for this call.
              var (success, errorMessage) = await _Model.SendTestMailAsync(
                SmtpSenderAddress,
                new List<string> { MailNotificationRecipient1, MailNotificationRecipient2, MailNotificationRecipient3, MailNotificationRecipient4, MailNotificationRecipient5 },
                _LanguageManager.GetString(RES_KEY_EMAIL_TEST_SUBJECT),
                _LanguageManager.GetString(RES_KEY_EMAIL_TEST_BODY),
                SmtpServer,
                smtpPort,
                SmtpUserName,
                SmtpPassword.ToPlainString(),
                CancellationToken.None).ConfigureAwait(true);
              // The await resumes on the captured context, so these property updates run where the
              // command was started.
              TestEmailResult = success;
              if (!success)
              {
                TestEmailResultErrorMessage = string.Format(CultureInfo.InvariantCulture, ViewLocalizationManager.Instance.EMAIL_TEST_RESULT_ERROR, errorMessage);
              }
            },
            this));

    /// <summary>
    /// Lets the user pick the FTP client executable, offering .exe files first and all files
    /// second.
    /// </summary>
    public IAsyncCommand SelectFtpClientPathDialogCommand =>
        _BackingFieldSelectFtpClientPathDialogCommand ?? (_BackingFieldSelectFtpClientPathDialogCommand = new AsyncCommand(
            () =>
            {
              var fileBrowserDialog = new Microsoft.Win32.OpenFileDialog
              {
                Filter = ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_EXE_FILES + " (.exe)|"
                         + "*.exe" + "|"
                         + ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_ALL_FILES + " (*.*)|"
                         + "*.*"
              };

              try
              {
                // With no path yet the dialog opens in Program Files (x86); otherwise it opens in
                // the current file's folder with its name preselected.
                if (string.IsNullOrWhiteSpace(FtpClientPath))
                {
                  fileBrowserDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                }
                else
                {
                  fileBrowserDialog.InitialDirectory = FileUtils.GetAbsolutePathOnly(FtpClientPath);
                  fileBrowserDialog.FileName = System.IO.Path.GetFileName(FtpClientPath);
                }
              }
              catch (Exception ex)
              {
                // A failure while preparing the start location is only logged; the dialog still
                // opens with its defaults.
                Logger.Warn("[" + nameof(SelectFtpClientPathDialogCommand) + "] Failed to set selected directory/file", ex);
              }

              // The path changes only on OK, and the full chosen file name is stored.
              if (fileBrowserDialog.ShowDialogCentered() == DialogResult.OK)
              {
                FtpClientPath = fileBrowserDialog.FileName;
              }
            },
            this));

    /// <summary>
    /// Same file-picker flow as the FTP command, feeding VncViewerPath.
    /// </summary>
    public IAsyncCommand SelectVncClientPathDialogCommand =>
        _BackingFieldSelectVncClientPathDialogCommand ?? (_BackingFieldSelectVncClientPathDialogCommand = new AsyncCommand(
            () =>
            {
              var fileBrowserDialog = new Microsoft.Win32.OpenFileDialog
              {
                Filter = ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_EXE_FILES + " (.exe)|"
                         + "*.exe" + "|"
                         + ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_ALL_FILES + " (*.*)|"
                         + "*.*"
              };

              try
              {
                if (string.IsNullOrWhiteSpace(VncViewerPath))
                {
                  fileBrowserDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                }
                else
                {
                  fileBrowserDialog.InitialDirectory = FileUtils.GetAbsolutePathOnly(VncViewerPath);
                  fileBrowserDialog.FileName = System.IO.Path.GetFileName(VncViewerPath);
                }
              }
              catch (Exception ex)
              {
                Logger.Warn("[" + nameof(SelectVncClientPathDialogCommand) + "] Failed to set selected directory/file", ex);
              }

              if (fileBrowserDialog.ShowDialogCentered() == DialogResult.OK)
              {
                VncViewerPath = fileBrowserDialog.FileName;
              }
            },
            this));

    /// <summary>
    /// Adds a connection entry to the autostart list; the Contains check prevents the same entry
    /// being listed twice.
    /// </summary>
    public IAsyncCommand<ConnectionEntryViewModel> AddAutostartEntryCommand =>
      _BackingFieldAddAutostartEntryCommand ?? (_BackingFieldAddAutostartEntryCommand = new AsyncCommand<ConnectionEntryViewModel>(
        parameter =>
        {
          if (!AutoStartEntries.Contains(parameter))
          {
            AutoStartEntries.Add(parameter);
          }
        }, this));

    public IAsyncCommand<ConnectionEntryViewModel> RemoveAutoStartEntryCommand =>
      _BackingFieldRemoveAutoStartEntryCommand ?? (_BackingFieldRemoveAutoStartEntryCommand = new AsyncCommand<ConnectionEntryViewModel>(
        parameter =>
        {
          // Removing an entry that is not in the list leaves the collection unchanged.
          AutoStartEntries.Remove(parameter);
        }, this));

    /// <summary>
    /// Creates a desktop shortcut for the given entry through GenerateShortcut.
    /// </summary>
    public IAsyncCommand<ConnectionEntryViewModel> CreateDesktopShortcutCommand =>
      _BackingFieldCreateDesktopShortcutCommand ?? (_BackingFieldCreateDesktopShortcutCommand = new AsyncCommand<ConnectionEntryViewModel>(
        GenerateShortcut, this));

    /// <summary>
    /// Picks a license file, records its path, loads it into the staging handler and refreshes the
    /// license message; the license in force stays untouched until save.
    /// </summary>
    public IAsyncCommand OpenLicenseFileDialogCommand => _BackingFieldOpenLicenseFileDialogCommand ?? (_BackingFieldOpenLicenseFileDialogCommand = new AsyncCommand(
      () =>
      {
        var openFileDialog = new Microsoft.Win32.OpenFileDialog
        {
          Filter = ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_LIC_FILES + " (.lic)|"
                   + "*.lic" + "|"
                   + ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_ALL_FILES + " (*.*)|"
                   + "*.*",
        };

        if (openFileDialog.ShowDialogCentered() == DialogResult.OK)
        {
          LicenseFilePath = openFileDialog.FileName;
          // Loads into the temporary handler only; SaveAsync later decides whether to transfer it.
          _TempSoftwareLicenseHandler.LoadLicense(openFileDialog.FileName);
          UpdateLicenseProperties();
        }
      },
      this));

    /// <summary>
    /// Deletes the license in the staging handler only; SaveAsync applies the deletion to the real
    /// handler when it sees WasDeleteLicenseInSystemCalled.
    /// </summary>
    public IAsyncCommand DeleteLicenseCommand => _BackingFieldDeleteLicenseCommand ?? (_BackingFieldDeleteLicenseCommand = new AsyncCommand(
      () =>
      {
        _TempSoftwareLicenseHandler.DeleteLicense();
        UpdateLicenseProperties();
      }, this));

    /// <summary>
    /// Runs SaveAsync, which copies every field back, persists and then reloads.
    /// </summary>
    public IAsyncCommand SaveCommand => _BackingFieldSaveCommand ?? (_BackingFieldSaveCommand = new AsyncCommand(
      async () =>
      {
        await SaveAsync().ConfigureAwait(false);
      },
      this));

    /// <summary>
    /// Only raises SettingsCloseButtonPressed; unsaved edits stay in this view model until the next
    /// resume reloads them.
    /// </summary>
    public IAsyncCommand ReturnCommand => _BackingFieldReturnCommand ??
                                           (_BackingFieldReturnCommand = new AsyncCommand(
                                             () =>
                                             {
                                               SettingsCloseButtonPressed?.Invoke();
                                             },
                                             this));

    public IAsyncCommand CopyOpcUaServerUrlCommand =>
        _BackingFieldCopyOpcUaServerUrlCommand ?? (_BackingFieldCopyOpcUaServerUrlCommand = new AsyncCommand(
          () =>
          {
            // Copies the URL computed for the current port, so an unsaved port change is
            // reflected.
            System.Windows.Clipboard.SetText(OpcUaServerUrl);
          },
          this));

    /// <summary>
    /// Loads settings first and then the license message; the event subscription comes last, after
    /// the initial language flag has been read.
    /// </summary>
    public override async Task OnResumeAsync()
    {
      LogOnResume();
      await LoadSettingsAsync().ConfigureAwait(false);
      UpdateLicenseProperties();

      // Added on every resume and removed on every suspend, so unpaired calls would attach the
      // handler more than once.
      _Model.LanguageChangeableFlagChanged += SettingsModel_LanguageChangeableFlagChanged;
    }

    /// <summary>
    /// Unsubscribes from the language flag, then suspends every connection-entry view model on the
    /// UI thread.
    /// </summary>
    public override async Task OnSuspendAsync()
    {
      LogOnSuspend();
      _Model.LanguageChangeableFlagChanged -= SettingsModel_LanguageChangeableFlagChanged;

      // Both collections are walked on the UI thread, the same thread on which
      // ReloadConnectionHistoryAsync and ReloadAutoStartEntriesAsync fill them.
      await this.ExecuteOnUiThreadAsync(async () =>
      {
        foreach (var connectionEntry in ConnectionHistoryEntries)
        {
          await connectionEntry.OnSuspendAsync().ConfigureAwait(false);
        }

        foreach (var autoStartEntry in AutoStartEntries)
        {
          await autoStartEntry.OnSuspendAsync().ConfigureAwait(false);
        }
      }).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies the model's current settings into the properties, passing each through its setter,
    /// then rebuilds the entry collections and reads the third-party license list.
    /// </summary>
    private async Task LoadSettingsAsync()
    {
      // Works on the model's own settings object; SaveAsync writes back into the same object.
      var appSettings = _Model.AppSettings;

      // Load languages on UI thread, to load the language string for each item
      await ExecuteOnUiThreadAsync(() =>
      {
        // The list is built before the selection because GetSelectedLanguage picks its item from
        // that list.
        AvailableLanguages = GetLocalizedLanguageList();
        SelectedLanguage = GetSelectedLanguage(AvailableLanguages);
      }).ConfigureAwait(false);

      IsLanguageChangeable = _Model.IsLanguageChangeable;
      // Paths go through setters that convert them to full paths; a stored path that cannot be
      // resolved leaves the previous value in place.
      LogFilesDirectory = appSettings.LogFilesDirectory;
      DefaultTrendExportDirectory = appSettings.TrendSystemSettings.DefaultTrendExportDirectory;
      DefaultErrorLogsExportDirectory = appSettings.DefaultErrorLogsExportDirectory;
      DefaultSystemConfigurationExportDirectory = appSettings.DefaultSystemConfigurationExportDirectory;
      FileNamingPattern = appSettings.ExportFileNamePattern;
      TrendAutoExportDirectory = appSettings.TrendSystemSettings.AutoTrendExportDirectory;
      // TotalHours keeps fractions, e.g. a 90-minute age loads as 1.5.
      TrendMaxCacheAge = appSettings.TrendSystemSettings.TrendCacheMaxAge.TotalHours;
      TrendMaxCacheSizeMb = appSettings.TrendSystemSettings.TrendCacheMaxSizeMb;
      IsTrendAutoExportOnErrorEnabled = appSettings.TrendSystemSettings.IsAutoExportOnErrorsEnabled;
      // Minutes pass through the setters' threshold and zero clamp as they load.
      TrendAutoExportOnErrorIncludeBefore = appSettings.TrendSystemSettings.AutoExportOnErrorsIncludeBefore.TotalMinutes;
      TrendAutoExportOnErrorIncludeAfter = appSettings.TrendSystemSettings.AutoExportOnErrorsIncludeAfter.TotalMinutes;
      IsMailNotificationServiceEnabled = appSettings.MailerSettings.IsActivated;
      // The stored time of day is anchored to today; start is assigned before end, so the start
      // check runs against the previous end (DateTime.MinValue on first load) before end applies
      // its own check.
      MailNotificationWindowStart = DateTime.Today.Add(appSettings.MailerSettings.SmtpNotificationTimeframeBegin);
      MailNotificationWindowEnd = DateTime.Today.Add(appSettings.MailerSettings.SmtpNotificationTimeframeEnd);
      // Maps the stored settings enum onto the view enum; unknown values become Immediately.
      MailNotificationMode = ConvertNotificationMode(appSettings.MailerSettings.SmtpNotificationMode);
      SmtpSenderName = appSettings.MailerSettings.SenderName;
      SmtpSenderAddress = appSettings.MailerSettings.SenderAddress;
      SmtpServer = appSettings.MailerSettings.SmtpServerNameOrIp;
      SmtpServerPort = appSettings.MailerSettings.SmtpPort.ToString() ?? "";
      SmtpUserName = appSettings.MailerSettings.SmtpUserName;
      SmtpPassword = appSettings.MailerSettings.SmtpUserPassword;

      // Indexes 0 through 4 directly, so the stored recipient list must hold at least five
      // entries.
      var recipients = _Model.AppSettings.MailerSettings.RecipientsList;
      MailNotificationRecipient1 = recipients[0];
      MailNotificationRecipient2 = recipients[1];
      MailNotificationRecipient3 = recipients[2];
      MailNotificationRecipient4 = recipients[3];
      MailNotificationRecipient5 = recipients[4];

      FtpClientPath = appSettings.ExternalToolsSettings.FTPClientPath;
      VncViewerPath = appSettings.ExternalToolsSettings.VNCViewerPath;

      IsOpcUaServerEnabled = appSettings.OpcUaSettings.IsOpcUaServerEnabled;
      OpcUaServerPort = appSettings.OpcUaSettings.OpcUaServerPort;
      OpcUaServerUsername = appSettings.OpcUaSettings.OpcUaServerUsername;
      OpcUaServerPassword = appSettings.OpcUaSettings.OpcUaServerPassword;

      // Rebuilds both collections on the UI thread, history first, then autostart entries.
      await this.ExecuteOnUiThreadAsync(async () =>
      {
        await ReloadConnectionHistoryAsync().ConfigureAwait(true);
        await ReloadAutoStartEntriesAsync().ConfigureAwait(true);
      }).ConfigureAwait(false);

      ThirdPartySoftwareLicenses = _Model.GetThirdPartySoftwareLicenses();
    }

    /// <summary>
    /// Runs on the thread pool; writes every field into the model's settings, asks for confirmation
    /// or warns where needed, persists settings and connection entries, applies license changes,
    /// then reloads.
    /// </summary>
    private Task SaveAsync()
    {
      return Task.Run(async () =>
      {
        var appSettings = _Model.AppSettings;
        // The language is saved as the code of the selected enum value.
        appSettings.CultureSettings.UiCultureCode = SelectedLanguage.Get().ToLanguageCode();
        appSettings.LogFilesDirectory = LogFilesDirectory;
        appSettings.TrendSystemSettings.DefaultTrendExportDirectory = DefaultTrendExportDirectory;
        appSettings.DefaultErrorLogsExportDirectory = DefaultErrorLogsExportDirectory;
        appSettings.DefaultSystemConfigurationExportDirectory = DefaultSystemConfigurationExportDirectory;
        appSettings.ExportFileNamePattern = FileNamingPattern;
        appSettings.TrendSystemSettings.AutoTrendExportDirectory = TrendAutoExportDirectory;
        // Hours go back into a TimeSpan, e.g. 1.5 becomes 90 minutes.
        appSettings.TrendSystemSettings.TrendCacheMaxAge = TimeSpan.FromHours(TrendMaxCacheAge);
        // The previous limit is read before overwriting so the size shrink can be detected below.
        var fileSizeLastSave = appSettings.TrendSystemSettings.TrendCacheMaxSizeMb;
        // Convert.ToInt64 rounds to the nearest whole megabyte, ties to even, e.g. 250.5 becomes
        // 250 and 250.6 becomes 251.
        appSettings.TrendSystemSettings.TrendCacheMaxSizeMb = Convert.ToInt64(TrendMaxCacheSizeMb);
        if (TrendMaxCacheSizeMb < fileSizeLastSave) // When the file size becomes smaller, a restart is needed
        {
          var dialogViewModel = GenericDialogViewModel.FromWarning(
            ViewLocalizationManager.Instance.TXT_SETTINGS_TAB_TREND_MAX_CACHE_HINT_DIAG_TITLE,
            ViewLocalizationManager.Instance.TXT_SETTINGS_TAB_TREND_MAX_CACHE_HINT_DIAG_MSG).Build();
          await SimpleIoc.Default.GetInstance<IDialogController>().ShowDialogAsync(dialogViewModel).ConfigureAwait(true);
        }

        appSettings.TrendSystemSettings.IsAutoExportOnErrorsEnabled = IsTrendAutoExportOnErrorEnabled;
        appSettings.TrendSystemSettings.AutoExportOnErrorsIncludeBefore = TimeSpan.FromMinutes(TrendAutoExportOnErrorIncludeBefore);
        appSettings.TrendSystemSettings.AutoExportOnErrorsIncludeAfter = TimeSpan.FromMinutes(TrendAutoExportOnErrorIncludeAfter);
        appSettings.MailerSettings.IsActivated = IsMailNotificationServiceEnabled;
        // Only the time of day is saved; an end pushed past midnight, e.g. start 23:30 moving end
        // to 00:30 on the next day, is stored as 00:30.
        appSettings.MailerSettings.SmtpNotificationTimeframeBegin = MailNotificationWindowStart.TimeOfDay;
        appSettings.MailerSettings.SmtpNotificationTimeframeEnd = MailNotificationWindowEnd.TimeOfDay;
        appSettings.MailerSettings.SmtpNotificationMode = ConvertNotificationMode(MailNotificationMode);
        appSettings.MailerSettings.SenderName = SmtpSenderName;
        appSettings.MailerSettings.SenderAddress = SmtpSenderAddress;
        Uri? smtpUri = null;
        try
        {
          // Host and port are validated by building an smtp URI from the two text fields, e.g.
          // "mail.local" and "587" give host mail.local and port 587.
          smtpUri = new Uri("smtp://" + SmtpServer + ":" + SmtpServerPort);
        }
        catch (Exception)
        {
          // ignored, we handle the not-set SMTP server below. Therefore we only need to notify if the entered string is not valid.
        }

        // A warning is shown only when the server field holds text that fails to parse.
        if (smtpUri is null && !string.IsNullOrWhiteSpace(SmtpServer))
        {
          var title = ViewLocalizationManager.Instance.DIAG_INVALID_SMTP_SERVER_TITLE;
          var message = ViewLocalizationManager.Instance.DIAG_INVALID_SMTP_SERVER_MSG;
          var dialogViewModel = GenericDialogViewModel.FromWarning(title, message).Build();
          await SimpleIoc.Default.GetInstance<IDialogController>().ShowDialogAsync(dialogViewModel).ConfigureAwait(false);
        }

        // Only a parsed URI updates server and port; otherwise the previously saved values stay.
        if (smtpUri != null)
        {
          appSettings.MailerSettings.SmtpServerNameOrIp = smtpUri.Host;
          appSettings.MailerSettings.SmtpPort = smtpUri.Port;
        }

        appSettings.MailerSettings.SmtpUserName = SmtpUserName;
        appSettings.MailerSettings.SmtpUserPassword = SmtpPassword;
        // Always stores exactly five recipients, the shape LoadSettingsAsync reads back by index.
        appSettings.MailerSettings.RecipientsList = new List<string> { MailNotificationRecipient1, MailNotificationRecipient2, MailNotificationRecipient3, MailNotificationRecipient4, MailNotificationRecipient5 };
        appSettings.ExternalToolsSettings.FTPClientPath = FtpClientPath;
        appSettings.ExternalToolsSettings.VNCViewerPath = VncViewerPath;

        appSettings.OpcUaSettings.IsOpcUaServerEnabled = IsOpcUaServerEnabled;
        appSettings.OpcUaSettings.OpcUaServerPort = OpcUaServerPort;
        appSettings.OpcUaSettings.OpcUaServerUsername = OpcUaServerUsername;
        appSettings.OpcUaSettings.OpcUaServerPassword = OpcUaServerPassword;

        // Captured inside the UI-thread callback and read after the await completes.
        var hasAnyAutoStartEntries = false;
        await ExecuteOnUiThreadAsync(() =>
        {
          hasAnyAutoStartEntries = AutoStartEntries.Count != 0;
          foreach (var entry in ConnectionHistoryEntries)
          {
            var connectionEntry = entry.ConnectionEntry;
            // Only history entries are written back; each one's autostart flag follows whether it
            // is in AutoStartEntries.
            connectionEntry.IsAutostart = AutoStartEntries.Contains(entry);
            _ConnectionEntryModel.AddOrUpdateEntry(connectionEntry);
          }
        }).ConfigureAwait(false);

        // Receives whether at least one autostart entry exists at save time.
        AutostartManager.HandleAutostart(hasAnyAutoStartEntries);

        // Asks the staging handler to store the license only when a file was picked in this
        // dialog.
        if (!string.IsNullOrWhiteSpace(LicenseFilePath))
        {
          _TempSoftwareLicenseHandler.SaveLicenseInSystem();
        }

        // Settings are persisted before the license is applied to the real handler.
        _Model.SaveSettings();

        // A staged save wins over a staged delete; the license is moved into the real handler and
        // stored there.
        if (_TempSoftwareLicenseHandler.WasSaveLicenseInSystemCalled)
        {
          Logger.Info("[SettingsViewModel.SaveAsync] Saving license.");
          _TempSoftwareLicenseHandler.TransferLicenseTo(_ActualSoftwareLicenseHandler);
          _ActualSoftwareLicenseHandler.SaveLicenseInSystem();
        }
        else if (_TempSoftwareLicenseHandler.WasDeleteLicenseInSystemCalled)
        {
          // Reached only when no save was staged, so a pick followed by a delete in the same
          // dialog does not reach this branch if the pick set WasSaveLicenseInSystemCalled.
          Logger.Info("[SettingsViewModel.SaveAsync] Deleting license.");
          _ActualSoftwareLicenseHandler.DeleteLicense();
        }

        // Reloads so the view shows the normalized stored values and freshly built entry view
        // models.
        await LoadSettingsAsync().ConfigureAwait(false);
      });
    }

    /// <summary>
    /// Keeps IsLanguageChangeable in step with the model while the page is resumed.
    /// </summary>
    private void SettingsModel_LanguageChangeableFlagChanged(object sender, EventArgs e)
    {
      IsLanguageChangeable = _Model.IsLanguageChangeable;
    }

    /// <summary>
    /// Builds one item per Language value except Default, labelled with its translated name and,
    /// when different, its native name.
    /// </summary>
    private List<LocalizedItem<Language>> GetLocalizedLanguageList()
    {
      // The language list follows the order of the enum. Default is left out, so it can never be
      // selected.
      var languages = ((Language[])Enum.GetValues(typeof(Language))).ToList();
      var localizedLanguages = new List<LocalizedItem<Language>>();
      foreach (var lang in languages)
      {
        if (lang == Language.Default)
        {
          continue;
        }

        // Resource keys are "TXT_LNG_" plus the language code.
        var str = "TXT_LNG_" + lang.ToLanguageCode();
        var translation = _LanguageManager.GetString(str);
        try
        {
          var twoLetterCode = lang.ToLanguageCode().ToUpperInvariant();
          // Looks up the neutral culture whose two-letter ISO name equals the code, compared in
          // upper case.
          var nativeCultureInfo = CultureInfo
            .GetCultures(CultureTypes.NeutralCultures)
            .FirstOrDefault(c => !string.IsNullOrEmpty(c.TwoLetterISOLanguageName) && string.Equals(c.TwoLetterISOLanguageName.ToUpperInvariant(), twoLetterCode, StringComparison.Ordinal));

          // Appends the native name when it differs from the translation, e.g. "German" becomes
          // "German (Deutsch)", while a translation already equal to it, ignoring case and outer
          // spaces, stays as it is.
          if (nativeCultureInfo is not null && !string.IsNullOrEmpty(nativeCultureInfo.NativeName) && !nativeCultureInfo.NativeName.Equals(translation.Trim(), StringComparison.OrdinalIgnoreCase))
          {
            translation += " (" + nativeCultureInfo.NativeName + ")";
          }
        }
        catch (Exception e)
        {
          Logger.Warn("[SettingsViewModel.GetLocalizedLanguageList] Failed to load native language name.", e);
        }
        finally
        {
          // In finally, so the language is listed even when the native-name lookup fails, using
          // the plain translation.
          localizedLanguages.Add(new LocalizedItem<Language>(lang, translation));
        }
      }

      return localizedLanguages;
    }

    /// <summary>
    /// Returns the item matching the language of the configured UI culture.
    /// </summary>
    private LocalizedItem<Language> GetSelectedLanguage(IList<LocalizedItem<Language>> availableLanguages)
    {
      Language selectedLanguage = _Model.AppSettings.CultureSettings.UiCulture.ToLanguage();
      foreach (var langItem in availableLanguages)
      {
        if (langItem.Get() == selectedLanguage)
        {
          return langItem;
        }
      }

      // Falls back to the first item when nothing matches; an empty list would make this index
      // fail.
      return availableLanguages[0];
    }

    /// <summary>
    /// Settings enum to view enum; the three known modes map one to one and any other value becomes
    /// Immediately.
    /// </summary>
    private static TimespanBehaviour ConvertNotificationMode(IMailerSettings.NotificationMode mode)
    {
      return mode switch
      {
        IMailerSettings.NotificationMode.Immediately => TimespanBehaviour.Immediately,
        IMailerSettings.NotificationMode.Hourly => TimespanBehaviour.Hourly,
        IMailerSettings.NotificationMode.HourlyImmediateAlarms => TimespanBehaviour.HourlyAlarm,
        _ => TimespanBehaviour.Immediately,
      };
    }

    /// <summary>
    /// Inverse of the overload above, so the three known modes survive a load and save unchanged.
    /// </summary>
    private static IMailerSettings.NotificationMode ConvertNotificationMode(TimespanBehaviour mode)
    {
      return mode switch
      {
        TimespanBehaviour.Immediately => IMailerSettings.NotificationMode.Immediately,
        TimespanBehaviour.Hourly => IMailerSettings.NotificationMode.Hourly,
        TimespanBehaviour.HourlyAlarm => IMailerSettings.NotificationMode.HourlyImmediateAlarms,
        _ => IMailerSettings.NotificationMode.Immediately,
      };
    }

    /// <summary>
    /// Suspends the old entry view models before clearing, then creates, resumes and adds one view
    /// model per stored history entry.
    /// </summary>
    private async Task ReloadConnectionHistoryAsync()
    {
      foreach (var connectionEntry in ConnectionHistoryEntries)
      {
        await connectionEntry.OnSuspendAsync().ConfigureAwait(true);
      }

      // Cleared only after every old entry has been suspended.
      ConnectionHistoryEntries.Clear();

      // int.MaxValue is passed as the argument of GetHistoryEntries.
      var connectionEntries = _ConnectionEntryModel.GetHistoryEntries(int.MaxValue);

      foreach (var connectionEntry in connectionEntries)
      {
        var vm = new ConnectionEntryViewModel(connectionEntry);
        // Each view model is resumed before it is added, so the collection only ever holds resumed
        // items.
        await vm.OnResumeAsync().ConfigureAwait(true);
        ConnectionHistoryEntries.Add(vm);
      }
    }

    /// <summary>
    /// Same suspend, clear and rebuild cycle as ReloadConnectionHistoryAsync, fed from the
    /// autostart entries.
    /// </summary>
    private async Task ReloadAutoStartEntriesAsync()
    {
      foreach (var autoStartEntry in AutoStartEntries)
      {
        await autoStartEntry.OnSuspendAsync().ConfigureAwait(true);
      }

      AutoStartEntries.Clear();

      var autoStartEntries = _ConnectionEntryModel.GetAutostartEntries();

      foreach (var autoStartEntry in autoStartEntries)
      {
        var vm = new ConnectionEntryViewModel(autoStartEntry);
        await vm.OnResumeAsync().ConfigureAwait(true);
        AutoStartEntries.Add(vm);
      }
    }

    /// <summary>
    /// Creates a desktop shortcut to the application executable, optionally bound to one connection
    /// entry.
    /// </summary>
    [SuppressMessage("ReSharper", "UnusedMethodReturnValue.Local", Justification = "Parameter is needed for Command signature")]
    private static void GenerateShortcut(ConnectionEntryViewModel? parameter = null)
    {
      var path = System.Reflection.Assembly.GetEntryAssembly()!.Location;
      // Keeps the entry assembly's folder and base name but forces the .exe extension, e.g.
      // App.dll becomes App.exe in the same folder.
      path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path)!, System.IO.Path.GetFileNameWithoutExtension(path) + ".exe");
      var arguments = "";
      if (parameter is not null)
      {
        // With an entry the shortcut passes "-e" followed by the entry id; with null it has no
        // arguments.
        arguments = "-e " + parameter.ConnectionEntry.Id;
      }

      var desc = ViewLocalizationManager.Instance.APP_TITLE;
      // The description is the app title, plus " - " and the plant name when an entry is given.
      desc += parameter is not null
        ? " - " + parameter.PlantName
        : "";
      ShortcutManager.AddShortcutToDirectory(Environment.SpecialFolder.DesktopDirectory, path, desc, arguments);
    }

    /// <summary>
    /// Maps the staging handler's check result onto a localized message and severity: Invalid and
    /// ValidNotAllowed are Exception, the other failures Error, a missing license Warning and a
    /// valid one Info.
    /// </summary>
    private void UpdateLicenseProperties()
    {
      var licenseResult = _TempSoftwareLicenseHandler.CheckLicense();
      switch (licenseResult)
      {
        case LicenseResult.Invalid:
          LicenseInfoMessage = ViewLocalizationManager.Instance.TXT_HINT_LICENSE_INVALID;
          LicenseInfoMessageSeverity = Severity.Exception;
          break;
        case LicenseResult.Expired:
          LicenseInfoMessage = ViewLocalizationManager.Instance.TXT_HINT_LICENSE_EXPIRED;
          LicenseInfoMessageSeverity = Severity.Error;
          break;
        case LicenseResult.ValidNoVisuPermission:
          LicenseInfoMessage = ViewLocalizationManager.Instance.TXT_HINT_LICENSE_NO_VISU_PERMISSION;
          LicenseInfoMessageSeverity = Severity.Error;
          break;
        case LicenseResult.ValidIncompatibleVersion:
          LicenseInfoMessage = ViewLocalizationManager.Instance.TXT_HINT_LICENSE_INCOMPATIBLE_VERSION;
          LicenseInfoMessageSeverity = Severity.Error;
          break;
        case LicenseResult.ValidNotAllowed:
          LicenseInfoMessage = ViewLocalizationManager.Instance.TXT_HINT_LICENSE_NOT_ALLOWED;
          LicenseInfoMessageSeverity = Severity.Exception;
          break;
        case LicenseResult.NotLoaded:
          LicenseInfoMessage = ViewLocalizationManager.Instance.TXT_HINT_LICENSE_NOT_FOUND;
          LicenseInfoMessageSeverity = Severity.Warning;
          break;
        case LicenseResult.Valid:
          LicenseInfoMessage = ViewLocalizationManager.Instance.TXT_HINT_LICENSE_VALID;
          LicenseInfoMessageSeverity = Severity.Info;
          break;
        // An unhandled result keeps the previous message, sets Warning and logs the case.
        default:
          LicenseInfoMessageSeverity = Severity.Warning;
          Logger.Warn($"[{nameof(SettingsViewModel)}.{nameof(UpdateLicenseProperties)}] Case {licenseResult} not handled.");
          break;
      }
    }
  }
}
