/*
 * Serves every operator-interface text as a read-only string property of one shared instance that
 * wraps an ILanguageManager. Each getter looks its key up at the moment it is read, so no text is
 * cached. Initialize must run once before any read: it stores the manager, caches the culture, a
 * 24-hour flag and a WPF XmlLanguage derived from that culture, and subscribes to LanguageChanged.
 * On that event the handler recomputes the three cached values and raises one PropertyChanged with
 * no property name, which makes bindings re-read every text. The two GetLocalizedErrorMessage
 * overloads turn import and export result codes into these texts, and Dispose detaches the
 * handler.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows.Markup;
using Common.Util;
using Visualization.App.Model.Common.ImportExport;

namespace Visualization.App.Model.Common.Localization {
    /// <summary>
    /// The class is internal and has a single instance, so all views and callers share one culture,
    /// one 24-hour flag and one event subscription. It implements INotifyPropertyChanged so that a
    /// single notification refreshes every binding to Instance. It implements IDisposable only to
    /// detach from the manager's event; the instance itself is never replaced.
    /// </summary>
    internal class ViewLocalizationManager : INotifyPropertyChanged, IDisposable {
        /// <summary>
        /// Null until Initialize succeeds and never set back to null, not even by Dispose. It
        /// doubles as the initialized flag, because a non-null value makes any later Initialize
        /// throw. Every localized getter dereferences it, so reading a text while it is still null
        /// throws NullReferenceException.
        /// </summary>
        private ILanguageManager _LanguageManager;

        /// <summary>
        /// Private so that Instance is the only object. A second instance would hold its own
        /// manager and culture, and bindings to the first would never see its changes.
        /// </summary>
        private ViewLocalizationManager() {}

        /// <summary>
        /// Created by the static initializer when the type is first used, which is before
        /// Initialize can run. The object therefore exists uninitialized at first: UiCulture and
        /// XmlLanguageTag are null and Is24HourTimeFormat is false until Initialize is called.
        /// </summary>
        public static ViewLocalizationManager Instance { get; } = new ViewLocalizationManager();

        /// <summary>
        /// Must be called exactly once, with a non-null manager, before any text, UiCulture or
        /// GetLocalizedErrorMessage is read. It stores the manager, computes the three cached
        /// culture values from it, and only then subscribes to LanguageChanged, so the handler
        /// never runs against values that are not yet set.
        /// </summary>
        public void Initialize(ILanguageManager languageManager) {
            // Checking before assignment keeps the first manager and its single subscription.
            // Without this check, a second call would replace the field while the handler stayed
            // attached to the old manager. Events from either manager would then re-read from the
            // new one.
            if(_LanguageManager != null) {
                throw new InvalidOperationException("Already initialized ViewLocalizationManager!");
            }

            // The throw expression assigns only a non-null value. A call with null therefore
            // leaves the field null, and a later call with a real manager still succeeds.
            _LanguageManager = languageManager ?? throw new ArgumentNullException("languageManager", "Passed null value to ViewLocalizationManager.Initialize!");

            // UiCulture and the two values derived from it are cached, unlike the texts. They are
            // refreshed only here and in LanguageManager_LanguageChanged. This line must come
            // first, because the next two read UiCulture.
            UiCulture = _LanguageManager.GetCulture();
            // The flag holds whatever Is24HourCulture reports for the culture at this moment. It
            // is not recomputed until the next language change.
            Is24HourTimeFormat = UiCulture.Is24HourCulture();
            // XmlLanguage.GetLanguage takes the IETF tag of the culture, for example de-DE for
            // German as used in Germany, and returns the XmlLanguage for it. WPF elements take
            // such a value in their Language property to choose the culture used for formatting in
            // bindings.
            XmlLanguageTag = XmlLanguage.GetLanguage(UiCulture.IetfLanguageTag);

            // Dispose removes exactly this handler, so this line and Dispose must name the same
            // method, or the subscription outlives Dispose.
            _LanguageManager.LanguageChanged += LanguageManager_LanguageChanged;
        }


        /// <summary>
        /// Maps an export result code to a message by reading the matching TXT_DIAG_EXPORT_ERR_
        /// property. The text therefore comes from GetString at call time, in the current language.
        /// A caller that keeps the returned string keeps that language after a switch. The in
        /// modifier passes the enum by read-only reference, which does not change the result.
        /// </summary>
        public string GetLocalizedErrorMessage(in ExportResultCode exportResultCode) {
            string result;

            // Each case reads one property and breaks. Nothing is stored, so two calls with the
            // same code return different texts if the language changed between them.
            switch(exportResultCode) {
                case ExportResultCode.FileNotFound:
                    result = TXT_DIAG_EXPORT_ERR_NOT_FOUND;
                    break;
                case ExportResultCode.DirectoryNotFound:
                    result = TXT_DIAG_EXPORT_ERR_DIR_NOT_FOUND;
                    break;
                case ExportResultCode.PathTooLong:
                    result = TXT_DIAG_EXPORT_ERR_PATH_LENGTH;
                    break;
                case ExportResultCode.IOError:
                    result = TXT_DIAG_EXPORT_ERR_IO;
                    break;
                case ExportResultCode.UnauthorizedAccess:
                    result = TXT_DIAG_EXPORT_ERR_UNAUTHORIZED;
                    break;
                case ExportResultCode.NotSupported:
                    result = TXT_DIAG_EXPORT_ERR_NOT_SUPPORTED;
                    break;
                case ExportResultCode.SecurityError:
                    result = TXT_DIAG_EXPORT_ERR_SECURITY;
                    break;
                case ExportResultCode.InvalidPath:
                    result = TXT_DIAG_EXPORT_ERR_PATH_INVALID;
                    break;
                case ExportResultCode.InsufficientLicense:
                    result = TXT_DIAG_EXPORT_ERR_LICENSE;
                    break;
                case ExportResultCode.NothingToExport:
                    result = TXT_DIAG_EXPORT_ERR_NOTHING_TO_EXPORT;
                    break;
                // Every code without its own case lands here, including numeric values cast to
                // ExportResultCode that match no member. A member added to the enum later shows
                // the unknown-export text until it gets a case.
                default:
                    result = TXT_DIAG_EXPORT_ERR_UNKNOWN;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Works like the export overload but reads TXT_DIAG_IMPORT_ERR_ properties. Overload
        /// resolution picks this one for an ImportResultCode argument, so the two enums never share
        /// texts, even where their members have the same names, such as FileNotFound or IOError.
        /// </summary>
        public string GetLocalizedErrorMessage(in ImportResultCode importResultCode) {
            string result;

            switch(importResultCode) {
                // UnknownError has its own case although the default branch returns the same key,
                // so removing this case would not change the output.
                case ImportResultCode.UnknownError:
                    result = TXT_DIAG_IMPORT_ERR_UNKNOWN;
                    break;

                case ImportResultCode.UnknownFileType:
                    result = TXT_DIAG_IMPORT_ERR_UNKNOWN_TYPE;
                    break;
                case ImportResultCode.FileNotFound:
                    result = TXT_DIAG_IMPORT_ERR_NOT_FOUND;
                    break;
                case ImportResultCode.DirectoryNotFound:
                    result = TXT_DIAG_IMPORT_ERR_DIR_NOT_FOUND;
                    break;
                case ImportResultCode.PathTooLong:
                    result = TXT_DIAG_IMPORT_ERR_PATH_LENGTH;
                    break;
                case ImportResultCode.IOError:
                    result = TXT_DIAG_IMPORT_ERR_IO;
                    break;
                case ImportResultCode.UnauthorizedAccess:
                    result = TXT_DIAG_IMPORT_ERR_UNAUTHORIZED;
                    break;
                case ImportResultCode.NotSupported:
                    result = TXT_DIAG_IMPORT_ERR_NOT_SUPPORTED;
                    break;
                case ImportResultCode.SecurityError:
                    result = TXT_DIAG_IMPORT_ERR_SECURITY;
                    break;
                case ImportResultCode.InvalidPath:
                    result = TXT_DIAG_IMPORT_ERR_PATH_INVALID;
                    break;
                case ImportResultCode.InvalidFileFormat:
                    result = TXT_DIAG_IMPORT_ERR_INVALID_FORMAT;
                    break;
                case ImportResultCode.InsufficientLicense:
                    result = TXT_DIAG_IMPORT_ERR_LICENSE;
                    break;
                case ImportResultCode.Empty:
                    result = TXT_DIAG_IMPORT_ERR_EMPTY;
                    break;
                case ImportResultCode.VersionIncompatibleOutdated:
                    result = TXT_DIAG_IMPORT_ERR_VERSION_OUTDATED;
                    break;
                case ImportResultCode.VersionIncompatibleVisuUpdateRequired:
                    result = TXT_DIAG_IMPORT_ERR_VERSION_VISU_UPDATE_REQUIRED;
                    break;
                // Any import code without a case, including undefined numeric values, falls back
                // to the unknown-import text, the same one UnknownError gets.
                default:
                    result = TXT_DIAG_IMPORT_ERR_UNKNOWN;
                    break;
            }

            return result;
        }


        #region IDisposable Support
        /// <summary>
        /// Detaches the handler so the manager's event no longer references this instance. The null
        /// check lets Dispose run before Initialize without throwing. The field is kept, so texts
        /// can still be read afterwards. However, UiCulture, Is24HourTimeFormat, XmlLanguageTag and
        /// all bindings stop following language changes, and Initialize still throws because the
        /// field is not null.
        /// </summary>
        public void Dispose() {
            if(_LanguageManager != null) {
                _LanguageManager.LanguageChanged -= LanguageManager_LanguageChanged;
            }
        }
        #endregion

        #region INotifyPropertyChanged Support
        /// <summary>
        /// Raised only through RaiseAllPropertiesChanged, and never with a specific property name.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A null PropertyName tells WPF that every property of the source changed. Each binding to
        /// this instance then re-reads its getter and so calls GetString again, which means one
        /// event covers hundreds of texts. The null-conditional invoke reads the delegate once, so
        /// a handler removed in the meantime does not cause a NullReferenceException. With no
        /// subscribers, nothing happens.
        /// </summary>
        private void RaiseAllPropertiesChanged() {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// Runs on whatever thread the manager raises LanguageChanged on, and reads the culture
        /// from the stored manager rather than from sender. The three cached values are updated
        /// before the notification. Bindings and handlers that re-read UiCulture,
        /// Is24HourTimeFormat or XmlLanguageTag during the event therefore already see the new
        /// culture. In the reverse order they would show the previous culture until the next
        /// change.
        /// </summary>
        private void LanguageManager_LanguageChanged(object sender, EventArgs e) {
            UiCulture = _LanguageManager.GetCulture();
            Is24HourTimeFormat = UiCulture.Is24HourCulture();
            XmlLanguageTag = XmlLanguage.GetLanguage(UiCulture.IetfLanguageTag);

            RaiseAllPropertiesChanged();
        }
        #endregion

        #region Localized Properties

        /// <summary>
        /// Each getter passes a literal key to GetString on every read, with no caching. The key
        /// equals the property name, but only the literal decides which entry is returned, while
        /// bindings use the property name. Renaming one without the other changes or breaks the
        /// lookup.
        /// </summary>
        public string TEMPLATE_FOLDER_NAME { get { return _LanguageManager.GetString("TEMPLATE_FOLDER_NAME"); } }

        /// <summary>
        /// If this name becomes part of a folder path, the path follows the language. A name read
        /// before a switch differs from the one read after it, so the two reads point at different
        /// folders.
        /// </summary>
        public string TEMPLATE_SCHEMA_FOLDER_NAME { get { return _LanguageManager.GetString("TEMPLATE_SCHEMA_FOLDER_NAME"); } }

        public string TEMPLATE_TREND_FOLDER_NAME { get { return _LanguageManager.GetString("TEMPLATE_TREND_FOLDER_NAME"); } }

        #endregion

        #region Externally Provided Localized Properties

        /// <summary>
        /// Null until Initialize. The private setter leaves Initialize and
        /// LanguageManager_LanguageChanged as the only writers, so the value always matches the
        /// manager's culture as of the last change event.
        /// </summary>
        public CultureInfo UiCulture { get; private set; }

        /// <summary>
        /// False before Initialize, because that is the default of bool. Afterwards it follows
        /// UiCulture on every language change.
        /// </summary>
        public bool Is24HourTimeFormat { get; private set; }

        /// <summary>
        /// Null until Initialize. The setter raises nothing itself; a binding to it picks up a new
        /// value through the null-name notification that the handler raises afterwards.
        /// </summary>
        public XmlLanguage XmlLanguageTag { get; private set; }

        #endregion

        #region Special Localized Properties

        /// <summary>
        /// Combines APP_TITLE with the version of the assembly that contains this class, computed
        /// anew on each read. Because the notification names no property, this derived text is
        /// refreshed on a language change just like the plain texts.
        /// </summary>
        public string APP_TITLE_AND_VERSION {
            get {
                // AssemblyName.Version can be null, so the result is checked before its parts are
                // used.
                var appVersion = Assembly.GetExecutingAssembly().GetName().Version;
                // Only Major, Minor and Build are shown, so the fourth part, Revision, never
                // appears. For a four-part version the result is the title, a space, and the first
                // three parts joined by dots. If the version is null, the bare title is returned.
                return appVersion != null ? $"{APP_TITLE} {appVersion.Major}.{appVersion.Minor}.{appVersion.Build}" : APP_TITLE;
            }
        }
        #endregion

        #region Normal Localized Properties

        /// <summary>
        /// All getters from here on follow the same pattern: a fresh GetString call per read. They
        /// have no setter, so a binding to one must be one-way, because WPF throws
        /// InvalidOperationException for a two-way binding to a read-only property.
        /// </summary>
        public string TXT_SETTING_EQUIPMENT { get { return _LanguageManager.GetString("TXT_SETTING_EQUIPMENT"); } }

        public string TXT_FACTORY_RESET { get { return _LanguageManager.GetString("TXT_FACTORY_RESET"); } }

        public string TXT_OPC_ADVANCED_SETTINGS { get { return _LanguageManager.GetString("TXT_OPC_ADVANCED_SETTINGS"); } }

        public string TXT_SYSTEM_IMAGE { get { return _LanguageManager.GetString("TXT_SYSTEM_IMAGE"); } }

        /// <summary>
        /// The key is passed character for character, so it must match the entry in the language
        /// source exactly, spelling included.
        /// </summary>
        public string TXT_HINT_RESET_SUCCESSFULL { get { return _LanguageManager.GetString("TXT_HINT_RESET_SUCCESSFULL"); } }

        public string TXT_HINT_RESET_IN_PROGRESS { get { return _LanguageManager.GetString("TXT_HINT_RESET_IN_PROGRESS"); } }

        public string TXT_FACTORY_RESET_HEADLINE { get { return _LanguageManager.GetString("TXT_FACTORY_RESET_HEADLINE"); } }

        public string TXT_HINT_FACTORY_RESET_WARNING { get { return _LanguageManager.GetString("TXT_HINT_FACTORY_RESET_WARNING"); } }

        public string TXT_BTN_MATERIAL_RESET { get { return _LanguageManager.GetString("TXT_BTN_MATERIAL_RESET"); } }

        public string TXT_BTN_BOILER_RESET { get { return _LanguageManager.GetString("TXT_BTN_BOILER_RESET"); } }

        public string TXT_BTN_EEPROM_RESET { get { return _LanguageManager.GetString("TXT_BTN_EEPROM_RESET"); } }

        public string TXT_BTN_RESET_ALL { get { return _LanguageManager.GetString("TXT_BTN_RESET_ALL"); } }

        public string BTN_RESET_YES_TEXT { get { return _LanguageManager.GetString("BTN_RESET_YES_TEXT"); } }

        public string TXT_OPC_ADVANCED_SETTINGS_SERVER_PATH { get { return _LanguageManager.GetString("TXT_OPC_ADVANCED_SETTINGS_SERVER_PATH"); } }


        public string TEMPLATE_OPC_STATIC_CONFIG_FOLDER_NAME { get { return _LanguageManager.GetString("TEMPLATE_OPC_STATIC_CONFIG_FOLDER_NAME"); } }

        public string TXT_OPC_EDIT_VALUE_CONFIG_TOOLTIP { get { return _LanguageManager.GetString("TXT_OPC_EDIT_VALUE_CONFIG_TOOLTIP"); } }

        public string TXT_OPC_REMOVE_VALUE_TOOLTIP { get { return _LanguageManager.GetString("TXT_OPC_REMOVE_VALUE_TOOLTIP"); } }

        /// <summary>
        /// The min and max labels are two separate lookups, and neither is derived from the other.
        /// A problem with one key affects only its own label.
        /// </summary>
        public string TXT_OPC_INSTRUMENT_RANGE_MIN { get { return _LanguageManager.GetString("TXT_OPC_INSTRUMENT_RANGE_MIN"); } }

        public string TXT_OPC_INSTRUMENT_RANGE_MAX { get { return _LanguageManager.GetString("TXT_OPC_INSTRUMENT_RANGE_MAX"); } }

        public string TXT_OPC_INVALID_TOOLTIP { get { return _LanguageManager.GetString("TXT_OPC_INVALID_TOOLTIP"); } }

        public string DIAG_OPC_REMOVE_VALUE_CONFIRM_MSG { get { return _LanguageManager.GetString("DIAG_OPC_REMOVE_VALUE_CONFIRM_MSG"); } }

        /// <summary>
        /// The title and message of this dialog are read by two calls, so each reflects the
        /// language active at its own read. A switch between the two reads would give a title and a
        /// message in different languages.
        /// </summary>
        public string DIAG_IMPORT_STATIC_NODE_CONFIG_ERROR_TITLE { get { return _LanguageManager.GetString("DIAG_IMPORT_STATIC_NODE_CONFIG_ERROR_TITLE"); } }

        public string DIAG_IMPORT_STATIC_NODE_CONFIG_ERROR_MSG { get { return _LanguageManager.GetString("DIAG_IMPORT_STATIC_NODE_CONFIG_ERROR_MSG"); } }

        public string DIAG_UNSAVED_CHANGES_TITLE { get { return _LanguageManager.GetString("DIAG_UNSAVED_CHANGES_TITLE"); } }

        public string DIAG_UNSAVED_CHANGES_TEXT { get { return _LanguageManager.GetString("DIAG_UNSAVED_CHANGES_TEXT"); } }

        /// <summary>
        /// The title, message and details are three independent lookups. The class does not combine
        /// them, so any joining or formatting of the three happens in the caller.
        /// </summary>
        public string DIAG_OPC_IMPORT_DUPLICATE_POS_TITLE { get { return _LanguageManager.GetString("DIAG_OPC_IMPORT_DUPLICATE_POS_TITLE"); } }

        public string DIAG_OPC_IMPORT_DUPLICATE_POS_MSG { get { return _LanguageManager.GetString("DIAG_OPC_IMPORT_DUPLICATE_POS_MSG"); } }

        public string DIAG_OPC_IMPORT_DUPLICATE_POS_DETAILS { get { return _LanguageManager.GetString("DIAG_OPC_IMPORT_DUPLICATE_POS_DETAILS"); } }

        public string DIAG_OPC_CONFIG_WINDOW_TITLE { get { return _LanguageManager.GetString("DIAG_OPC_CONFIG_WINDOW_TITLE"); } }

        public string TXT_OPC_CONFIG_SCALE_MIN { get { return _LanguageManager.GetString("TXT_OPC_CONFIG_SCALE_MIN"); } }

        public string TXT_OPC_CONFIG_SCALE_MAX { get { return _LanguageManager.GetString("TXT_OPC_CONFIG_SCALE_MAX"); } }

        public string TXT_OPC_CONFIG_POSITION { get { return _LanguageManager.GetString("TXT_OPC_CONFIG_POSITION"); } }

        public string DIAG_APPLY_OPC_CONFIG_ERROR_TITLE { get { return _LanguageManager.GetString("DIAG_APPLY_OPC_CONFIG_ERROR_TITLE"); } }

        public string DIAG_APPLY_OPC_CONFIG_ERROR_MSG { get { return _LanguageManager.GetString("DIAG_APPLY_OPC_CONFIG_ERROR_MSG"); } }

        public string DIAG_EXPORT_OPC_CONFIG_ERROR_TITLE { get { return _LanguageManager.GetString("DIAG_EXPORT_OPC_CONFIG_ERROR_TITLE"); } }

        public string DIAG_EXPORT_OPC_CONFIG_ERROR_MSG { get { return _LanguageManager.GetString("DIAG_EXPORT_OPC_CONFIG_ERROR_MSG"); } }

        public string NOTIFY_EXPORT_OPC_CONFIG_SUCCESS { get { return _LanguageManager.GetString("NOTIFY_EXPORT_OPC_CONFIG_SUCCESS"); } }


        /// <summary>
        /// Passes its own key, which differs from the one BTN_IMPORT_TRANSFER passes further down.
        /// The two properties are therefore separate lookups and can return different texts.
        /// </summary>
        public string BTN_IMPORT_TRANSER { get { return _LanguageManager.GetString("BTN_IMPORT_TRANSER"); } }

        /// <summary>
        /// These header labels are plain texts. This class formats no dates or numbers; UiCulture
        /// and XmlLanguageTag are the culture data it offers for formatting the values shown beside
        /// them.
        /// </summary>
        public string TXT_GEN_HEADER_DATE { get { return _LanguageManager.GetString("TXT_GEN_HEADER_DATE"); } }

        public string TXT_GEN_HEADER_MANUFACTURER_ID_ABBREVIATION { get { return _LanguageManager.GetString("TXT_GEN_HEADER_MANUFACTURER_ID_ABBREVIATION"); } }

        public string TXT_GEN_HEADER_BOILERNUMBER { get { return _LanguageManager.GetString("TXT_GEN_HEADER_BOILERNUMBER"); } }

        public string TXT_GEN_HEADER_CUSTOMERNUMBER { get { return _LanguageManager.GetString("TXT_GEN_HEADER_CUSTOMERNUMBER"); } }

        public string TXT_GEN_HEADER_BOILERTYPE { get { return _LanguageManager.GetString("TXT_GEN_HEADER_BOILERTYPE"); } }

        public string TXT_GEN_HEADER_MATERIAL { get { return _LanguageManager.GetString("TXT_GEN_HEADER_MATERIAL"); } }

        public string TXT_GEN_HEADER_ADDRESS { get { return _LanguageManager.GetString("TXT_GEN_HEADER_ADDRESS"); } }

        public string TXT_GEN_HEADER_BOILERSTATE { get { return _LanguageManager.GetString("TXT_GEN_HEADER_BOILERSTATE"); } }

        public string TXT_GEN_HEADER_SOFTWARE { get { return _LanguageManager.GetString("TXT_GEN_HEADER_SOFTWARE"); } }

        public string TXT_GEN_HEADER_SYSTEMSTATE { get { return _LanguageManager.GetString("TXT_GEN_HEADER_SYSTEMSTATE"); } }

        public string TXT_GEN_HEADER_TECHNICIAN { get { return _LanguageManager.GetString("TXT_GEN_HEADER_TECHNICIAN"); } }

        /// <summary>
        /// Also read by APP_TITLE_AND_VERSION, so changing this key changes both the plain title
        /// and the title with version.
        /// </summary>
        public string APP_TITLE { get { return _LanguageManager.GetString("APP_TITLE"); } }

        public string APP_SETTINGS { get { return _LanguageManager.GetString("APP_SETTINGS"); } }

        public string APP_SEND_MAIL { get { return _LanguageManager.GetString("APP_SEND_MAIL"); } }

        public string APP_MINIMIZE { get { return _LanguageManager.GetString("APP_MINIMIZE"); } }

        public string APP_MAXIMIZE { get { return _LanguageManager.GetString("APP_MAXIMIZE"); } }

        public string APP_RESTORE { get { return _LanguageManager.GetString("APP_RESTORE"); } }

        public string APP_CLOSE { get { return _LanguageManager.GetString("APP_CLOSE"); } }

        /// <summary>
        /// There is one fixed getter per permission text and no lookup by role value. A new role
        /// needs both a new property and a new entry in the language source.
        /// </summary>
        public string TXT_PERM_CUSTOMER { get { return _LanguageManager.GetString("TXT_PERM_CUSTOMER"); } }

        public string TXT_PERM_DEVELOPER { get { return _LanguageManager.GetString("TXT_PERM_DEVELOPER"); } }

        public string TXT_PERM_EVERYONE { get { return _LanguageManager.GetString("TXT_PERM_EVERYONE"); } }

        public string TXT_PERM_EXPERT { get { return _LanguageManager.GetString("TXT_PERM_EXPERT"); } }

        public string TXT_PERM_NOBODY { get { return _LanguageManager.GetString("TXT_PERM_NOBODY"); } }

        public string TXT_PERM_SERVICE { get { return _LanguageManager.GetString("TXT_PERM_SERVICE"); } }

        public string TXT_USR_CHANGE { get { return _LanguageManager.GetString("TXT_USR_CHANGE"); } }

        public string TXT_USR_SIGNOFF { get { return _LanguageManager.GetString("TXT_USR_SIGNOFF"); } }

        public string TXT_USER_CREDENTIALS_VALID_UNTIL { get { return _LanguageManager.GetString("TXT_USER_CREDENTIALS_VALID_UNTIL"); } }

        public string TXT_AUTO_EXPORT_CONTROL_TOOLTIP { get { return _LanguageManager.GetString("TXT_AUTO_EXPORT_CONTROL_TOOLTIP"); } }

        /// <summary>
        /// The button captions of this dialog come from their own keys rather than from generic
        /// ones such as TXT_YES or BTN_OK. These captions can therefore be worded differently from
        /// the general yes and no texts in each language.
        /// </summary>
        public string TXT_AUTO_EXPORT_CONTROL_ENABLE_RANGE_DIAG_TITLE { get { return _LanguageManager.GetString("TXT_AUTO_EXPORT_CONTROL_ENABLE_RANGE_DIAG_TITLE"); } }

        public string TXT_AUTO_EXPORT_CONTROL_ENABLE_RANGE_DIAG_MSG { get { return _LanguageManager.GetString("TXT_AUTO_EXPORT_CONTROL_ENABLE_RANGE_DIAG_MSG"); } }

        public string TXT_AUTO_EXPORT_CONTROL_ENABLE_RANGE_DIAG_YES_BTN { get { return _LanguageManager.GetString("TXT_AUTO_EXPORT_CONTROL_ENABLE_RANGE_DIAG_YES_BTN"); } }

        public string TXT_AUTO_EXPORT_CONTROL_ENABLE_RANGE_DIAG_NO_BTN { get { return _LanguageManager.GetString("TXT_AUTO_EXPORT_CONTROL_ENABLE_RANGE_DIAG_NO_BTN"); } }

        public string TXT_AUTO_SHORTCUT_NOCONNECTION { get { return _LanguageManager.GetString("TXT_AUTO_SHORTCUT_NOCONNECTION"); } }

        public string TXT_AUTO_CONNECTION_REMOVE { get { return _LanguageManager.GetString("TXT_AUTO_CONNECTION_REMOVE"); } }

        public string BTN_REQUEST_SYSTEM_CONFIG { get { return _LanguageManager.GetString("BTN_REQUEST_SYSTEM_CONFIG"); } }

        public string BTN_SEND_MAIL { get { return _LanguageManager.GetString("BTN_SEND_MAIL"); } }

        public string TXT_HINT_OPC_CONNECTED { get { return _LanguageManager.GetString("TXT_HINT_OPC_CONNECTED"); } }

        public string TXT_HINT_OPC_CONFIG_ERROR { get { return _LanguageManager.GetString("TXT_HINT_OPC_CONFIG_ERROR"); } }

        public string BTN_EXPORT { get { return _LanguageManager.GetString("BTN_EXPORT"); } }


        public string BTN_IMPORT { get { return _LanguageManager.GetString("BTN_IMPORT"); } }

        public string BTN_IMPORT_TRANSFER { get { return _LanguageManager.GetString("BTN_IMPORT_TRANSFER"); } }

        /// <summary>
        /// If this text is assigned to a file dialog's Filter, each translation must keep its
        /// description and pattern pairs separated by bars, because the dialog throws
        /// ArgumentException for a malformed filter. This class passes the text through unchecked.
        /// </summary>
        public string TXT_IMPORT_FILE_FILTER { get { return _LanguageManager.GetString("TXT_IMPORT_FILE_FILTER"); } }

        public string TXT_IMPORT_FILE_DIALOG_TITLE { get { return _LanguageManager.GetString("TXT_IMPORT_FILE_DIALOG_TITLE"); } }

        /// <summary>
        /// The all-files, CSV and XML filter entries are separate texts. Combining them into one
        /// filter string, with the bar that joins the entries, is left to the caller.
        /// </summary>
        public string PATH_DIALOG_FILTER_ALL_FILES { get { return _LanguageManager.GetString("PATH_DIALOG_FILTER_ALL_FILES"); } }

        public string PATH_DIALOG_FILTER_CSV_FILES { get { return _LanguageManager.GetString("PATH_DIALOG_FILTER_CSV_FILES"); } }

        public string PATH_DIALOG_FILTER_XML_FILES { get { return _LanguageManager.GetString("PATH_DIALOG_FILTER_XML_FILES"); } }

        public string TXT_ERROR_LOGS_FILE_FILTER { get { return _LanguageManager.GetString("TXT_ERROR_LOGS_FILE_FILTER"); } }

        public string TXT_IBN_CONFIG_FILE_FILTER { get { return _LanguageManager.GetString("TXT_IBN_CONFIG_FILE_FILTER"); } }

        public string TXT_DIAG_ACKNOWLEDGE { get { return _LanguageManager.GetString("TXT_DIAG_ACKNOWLEDGE"); } }

        /// <summary>
        /// Not returned by GetLocalizedErrorMessage, which yields only message texts; the title is
        /// read separately.
        /// </summary>
        public string TXT_DIAG_IMPORT_ERR_TITLE { get { return _LanguageManager.GetString("TXT_DIAG_IMPORT_ERR_TITLE"); } }

        /// <summary>
        /// Returned by the import overload both for ImportResultCode.UnknownError and for any code
        /// without a case, which makes it the fallback import message.
        /// </summary>
        public string TXT_DIAG_IMPORT_ERR_UNKNOWN { get { return _LanguageManager.GetString("TXT_DIAG_IMPORT_ERR_UNKNOWN"); } }

        /// <summary>
        /// What the import overload returns for ImportResultCode.UnknownFileType, read anew on each
        /// call.
        /// </summary>
        public string TXT_DIAG_IMPORT_ERR_UNKNOWN_TYPE { get { return _LanguageManager.GetString("TXT_DIAG_IMPORT_ERR_UNKNOWN_TYPE"); } }

        /// <summary>
        /// Returned by the import overload for ImportResultCode.FileNotFound. The export overload
        /// uses TXT_DIAG_EXPORT_ERR_NOT_FOUND for its own FileNotFound.
        /// </summary>
        public string TXT_DIAG_IMPORT_ERR_NOT_FOUND { get { return _LanguageManager.GetString("TXT_DIAG_IMPORT_ERR_NOT_FOUND"); } }

        /// <summary>
        /// The import overload's text for ImportResultCode.DirectoryNotFound.
        /// </summary>
        public string TXT_DIAG_IMPORT_ERR_DIR_NOT_FOUND { get { return _LanguageManager.GetString("TXT_DIAG_IMPORT_ERR_DIR_NOT_FOUND"); } }

        /// <summary>
        /// The import overload's text for ImportResultCode.PathTooLong.
        /// </summary>
        public string TXT_DIAG_IMPORT_ERR_PATH_LENGTH { get { return _LanguageManager.GetString("TXT_DIAG_IMPORT_ERR_PATH_LENGTH"); } }

        /// <summary>
        /// The import overload's text for ImportResultCode.IOError.
        /// </summary>
        public string TXT_DIAG_IMPORT_ERR_IO { get { return _LanguageManager.GetString("TXT_DIAG_IMPORT_ERR_IO"); } }

        /// <summary>
        /// The import overload's text for ImportResultCode.UnauthorizedAccess.
        /// </summary>
        public string TXT_DIAG_IMPORT_ERR_UNAUTHORIZED { get { return _LanguageManager.GetString("TXT_DIAG_IMPORT_ERR_UNAUTHORIZED"); } }

        /// <summary>
        /// The import overload's text for ImportResultCode.NotSupported.
        /// </summary>
        public string TXT_DIAG_IMPORT_ERR_NOT_SUPPORTED { get { return _LanguageManager.GetString("TXT_DIAG_IMPORT_ERR_NOT_SUPPORTED"); } }

        /// <summary>
        /// The import overload's text for ImportResultCode.SecurityError.
        /// </summary>
        public string TXT_DIAG_IMPORT_ERR_SECURITY { get { return _LanguageManager.GetString("TXT_DIAG_IMPORT_ERR_SECURITY"); } }

        /// <summary>
        /// The import overload's text for ImportResultCode.InvalidPath.
        /// </summary>
        public string TXT_DIAG_IMPORT_ERR_PATH_INVALID { get { return _LanguageManager.GetString("TXT_DIAG_IMPORT_ERR_PATH_INVALID"); } }

        /// <summary>
        /// Returned for ImportResultCode.InvalidFileFormat; a case that the export overload has no
        /// counterpart for.
        /// </summary>
        public string TXT_DIAG_IMPORT_ERR_INVALID_FORMAT { get { return _LanguageManager.GetString("TXT_DIAG_IMPORT_ERR_INVALID_FORMAT"); } }

        /// <summary>
        /// The import overload's text for ImportResultCode.InsufficientLicense.
        /// </summary>
        public string TXT_DIAG_IMPORT_ERR_LICENSE { get { return _LanguageManager.GetString("TXT_DIAG_IMPORT_ERR_LICENSE"); } }

        public string TXT_DIAG_IMPORT_ERR_INVALID_FILE_TYPE { get { return _LanguageManager.GetString("TXT_DIAG_IMPORT_ERR_INVALID_FILE_TYPE"); } }

        /// <summary>
        /// Returned by the import overload for ImportResultCode.Empty.
        /// </summary>
        public string TXT_DIAG_IMPORT_ERR_EMPTY { get { return _LanguageManager.GetString("TXT_DIAG_IMPORT_ERR_EMPTY"); } }

        /// <summary>
        /// Returned for ImportResultCode.VersionIncompatibleOutdated.
        /// </summary>
        public string TXT_DIAG_IMPORT_ERR_VERSION_OUTDATED { get { return _LanguageManager.GetString("TXT_DIAG_IMPORT_ERR_VERSION_OUTDATED"); } }

        /// <summary>
        /// Returned for ImportResultCode.VersionIncompatibleVisuUpdateRequired, the last case
        /// before the default branch.
        /// </summary>
        public string TXT_DIAG_IMPORT_ERR_VERSION_VISU_UPDATE_REQUIRED { get { return _LanguageManager.GetString("TXT_DIAG_IMPORT_ERR_VERSION_VISU_UPDATE_REQUIRED"); } }

        /// <summary>
        /// If these suffixes are appended to file names, the names differ between languages, and
        /// nothing here remembers which suffix an earlier export used.
        /// </summary>
        public string TXT_EXPORT_SUFFIX_TREND { get { return _LanguageManager.GetString("TXT_EXPORT_SUFFIX_TREND"); } }

        public string TXT_EXPORT_SUFFIX_ERROR_LOGS { get { return _LanguageManager.GetString("TXT_EXPORT_SUFFIX_ERROR_LOGS"); } }

        public string TXT_EXPORT_SUFFIX_IBN_CONFIG { get { return _LanguageManager.GetString("TXT_EXPORT_SUFFIX_IBN_CONFIG"); } }

        /// <summary>
        /// Only bindings to this property refresh on a language change. A string copied from it,
        /// for example into a notification already shown, keeps the language it was read in.
        /// </summary>
        public string NOTIFY_IMPORT_STARTED { get { return _LanguageManager.GetString("NOTIFY_IMPORT_STARTED"); } }

        public string NOTIFY_IMPORT_FINISHED { get { return _LanguageManager.GetString("NOTIFY_IMPORT_FINISHED"); } }

        /// <summary>
        /// Each occasion (shutdown, tab close, disable) has its own failure message under a
        /// separate key. No method in this class chooses among them; the caller reads the one it
        /// needs.
        /// </summary>
        public string TXT_DIAG_FORCE_AUTO_EXPORT_MSG { get { return _LanguageManager.GetString("TXT_DIAG_FORCE_AUTO_EXPORT_MSG"); } }

        public string TXT_DIAG_FORCE_AUTO_EXPORT_FAILED_TITLE { get { return _LanguageManager.GetString("TXT_DIAG_FORCE_AUTO_EXPORT_FAILED_TITLE"); } }

        public string TXT_DIAG_FORCE_AUTO_EXPORT_FAILED_ON_SHUTDOWN_MSG { get { return _LanguageManager.GetString("TXT_DIAG_FORCE_AUTO_EXPORT_FAILED_ON_SHUTDOWN_MSG"); } }

        public string TXT_DIAG_FORCE_AUTO_EXPORT_FAILED_ON_TAB_CLOSE_MSG { get { return _LanguageManager.GetString("TXT_DIAG_FORCE_AUTO_EXPORT_FAILED_ON_TAB_CLOSE_MSG"); } }

        public string TXT_DIAG_FORCE_AUTO_EXPORT_FAILED_ON_DISABLE_MSG { get { return _LanguageManager.GetString("TXT_DIAG_FORCE_AUTO_EXPORT_FAILED_ON_DISABLE_MSG"); } }

        public string NOTIFY_EXPORT_STARTED { get { return _LanguageManager.GetString("NOTIFY_EXPORT_STARTED"); } }

        public string NOTIFY_EXPORT_FINISHED { get { return _LanguageManager.GetString("NOTIFY_EXPORT_FINISHED"); } }

        /// <summary>
        /// A separate lookup from the messages. The export overload of GetLocalizedErrorMessage
        /// returns only the message texts that follow.
        /// </summary>
        public string TXT_DIAG_EXPORT_ERR_TITLE { get { return _LanguageManager.GetString("TXT_DIAG_EXPORT_ERR_TITLE"); } }

        /// <summary>
        /// Returned only by the export overload's default branch. Unlike the import overload, there
        /// is no explicit unknown case, so only codes without a case reach it.
        /// </summary>
        public string TXT_DIAG_EXPORT_ERR_UNKNOWN { get { return _LanguageManager.GetString("TXT_DIAG_EXPORT_ERR_UNKNOWN"); } }

        /// <summary>
        /// The export overload's text for ExportResultCode.FileNotFound.
        /// </summary>
        public string TXT_DIAG_EXPORT_ERR_NOT_FOUND { get { return _LanguageManager.GetString("TXT_DIAG_EXPORT_ERR_NOT_FOUND"); } }

        /// <summary>
        /// The export overload's text for ExportResultCode.DirectoryNotFound.
        /// </summary>
        public string TXT_DIAG_EXPORT_ERR_DIR_NOT_FOUND { get { return _LanguageManager.GetString("TXT_DIAG_EXPORT_ERR_DIR_NOT_FOUND"); } }

        /// <summary>
        /// The export overload's text for ExportResultCode.PathTooLong.
        /// </summary>
        public string TXT_DIAG_EXPORT_ERR_PATH_LENGTH { get { return _LanguageManager.GetString("TXT_DIAG_EXPORT_ERR_PATH_LENGTH"); } }

        /// <summary>
        /// The export overload's text for ExportResultCode.IOError.
        /// </summary>
        public string TXT_DIAG_EXPORT_ERR_IO { get { return _LanguageManager.GetString("TXT_DIAG_EXPORT_ERR_IO"); } }

        /// <summary>
        /// The export overload's text for ExportResultCode.UnauthorizedAccess.
        /// </summary>
        public string TXT_DIAG_EXPORT_ERR_UNAUTHORIZED { get { return _LanguageManager.GetString("TXT_DIAG_EXPORT_ERR_UNAUTHORIZED"); } }

        /// <summary>
        /// The export overload's text for ExportResultCode.NotSupported.
        /// </summary>
        public string TXT_DIAG_EXPORT_ERR_NOT_SUPPORTED { get { return _LanguageManager.GetString("TXT_DIAG_EXPORT_ERR_NOT_SUPPORTED"); } }

        /// <summary>
        /// The export overload's text for ExportResultCode.SecurityError.
        /// </summary>
        public string TXT_DIAG_EXPORT_ERR_SECURITY { get { return _LanguageManager.GetString("TXT_DIAG_EXPORT_ERR_SECURITY"); } }

        /// <summary>
        /// The export overload's text for ExportResultCode.InvalidPath.
        /// </summary>
        public string TXT_DIAG_EXPORT_ERR_PATH_INVALID { get { return _LanguageManager.GetString("TXT_DIAG_EXPORT_ERR_PATH_INVALID"); } }

        /// <summary>
        /// The export overload's text for ExportResultCode.InsufficientLicense.
        /// </summary>
        public string TXT_DIAG_EXPORT_ERR_LICENSE { get { return _LanguageManager.GetString("TXT_DIAG_EXPORT_ERR_LICENSE"); } }

        /// <summary>
        /// Returned for ExportResultCode.NothingToExport, a case the import overload does not have.
        /// </summary>
        public string TXT_DIAG_EXPORT_ERR_NOTHING_TO_EXPORT { get { return _LanguageManager.GetString("TXT_DIAG_EXPORT_ERR_NOTHING_TO_EXPORT"); } }


        public string TXT_IMPORT_HEADER_MENU { get { return _LanguageManager.GetString("TXT_IMPORT_HEADER_MENU"); } }

        public string TXT_IMPORT_HEADER_ID { get { return _LanguageManager.GetString("TXT_IMPORT_HEADER_ID"); } }

        public string TXT_IMPORT_HEADER_DESCRIPTION { get { return _LanguageManager.GetString("TXT_IMPORT_HEADER_DESCRIPTION"); } }

        public string TXT_IMPORT_HEADER_VALUE { get { return _LanguageManager.GetString("TXT_IMPORT_HEADER_VALUE"); } }

        /// <summary>
        /// These are three hint texts with separate keys. The class does not decide which
        /// validation state applies; it only returns the text for the key that is asked for.
        /// </summary>
        public string TXT_HINT_IMPORTVALIDATION_OK { get { return _LanguageManager.GetString("TXT_HINT_IMPORTVALIDATION_OK"); } }

        public string TXT_HINT_IMPORTVALIDATION_ERROR { get { return _LanguageManager.GetString("TXT_HINT_IMPORTVALIDATION_ERROR"); } }

        public string TXT_HINT_IMPORTVALIDATION_WARNING { get { return _LanguageManager.GetString("TXT_HINT_IMPORTVALIDATION_WARNING"); } }

        /// <summary>
        /// The full text and its abbreviation under TXT_DUTY_CYCLE_ABBR are separate entries. The
        /// abbreviation is not derived from the full text, so each language must supply both.
        /// </summary>
        public string TXT_DUTY_CYCLE { get { return _LanguageManager.GetString("TXT_DUTY_CYCLE"); } }

        public string TXT_DUTY_CYCLE_ABBR { get { return _LanguageManager.GetString("TXT_DUTY_CYCLE_ABBR"); } }

        public string BTN_TRENDLINES { get { return _LanguageManager.GetString("BTN_TRENDLINES"); } }

        public string TXT_TRENDLINE { get { return _LanguageManager.GetString("TXT_TRENDLINE"); } }

        public string TXT_TRENDLINE_SOURCE { get { return _LanguageManager.GetString("TXT_TRENDLINE_SOURCE"); } }

        public string TXT_CUR_VALUE { get { return _LanguageManager.GetString("TXT_CUR_VALUE"); } }

        public string TXT_POS_VALUE { get { return _LanguageManager.GetString("TXT_POS_VALUE"); } }

        public string TXT_MIN_VALUE { get { return _LanguageManager.GetString("TXT_MIN_VALUE"); } }

        public string TXT_MAX_VALUE { get { return _LanguageManager.GetString("TXT_MAX_VALUE"); } }

        public string TXT_AVG_TOTAL { get { return _LanguageManager.GetString("TXT_AVG_TOTAL"); } }

        public string TXT_AVG_DISPLAY { get { return _LanguageManager.GetString("TXT_AVG_DISPLAY"); } }

        public string TXT_ALL { get { return _LanguageManager.GetString("TXT_ALL"); } }

        public string TXT_CHART { get { return _LanguageManager.GetString("TXT_CHART"); } }

        public string TXT_CONFIG_SELECTED_TRENDLINES { get { return _LanguageManager.GetString("TXT_CONFIG_SELECTED_TRENDLINES"); } }

        public string TXT_SHOW { get { return _LanguageManager.GetString("TXT_SHOW"); } }

        public string TXT_HIDE { get { return _LanguageManager.GetString("TXT_HIDE"); } }

        public string TXT_REMOVE_FROM_LIST { get { return _LanguageManager.GetString("TXT_REMOVE_FROM_LIST"); } }

        public string TXT_EDIT { get { return _LanguageManager.GetString("TXT_EDIT"); } }

        public string TXT_CONFIGURE_TRENDLINE { get { return _LanguageManager.GetString("TXT_CONFIGURE_TRENDLINE"); } }

        public string TXT_LINE_COLOR { get { return _LanguageManager.GetString("TXT_LINE_COLOR"); } }

        public string TXT_SCALE { get { return _LanguageManager.GetString("TXT_SCALE"); } }

        public string TXT_OFFSET { get { return _LanguageManager.GetString("TXT_OFFSET"); } }

        public string TXT_VALUE_AT_0 { get { return _LanguageManager.GetString("TXT_VALUE_AT_0"); } }

        public string TXT_VALUE_AT_100 { get { return _LanguageManager.GetString("TXT_VALUE_AT_100"); } }

        public string TXT_AUTO_SCALING_HINT { get { return _LanguageManager.GetString("TXT_AUTO_SCALING_HINT"); } }

        public string TXT_LINE_THICKNESS { get { return _LanguageManager.GetString("TXT_LINE_THICKNESS"); } }

        public string TXT_AXIS_VISIBLE { get { return _LanguageManager.GetString("TXT_AXIS_VISIBLE"); } }

        public string BTN_TREND_CONFIG_INTERVALS { get { return _LanguageManager.GetString("BTN_TREND_CONFIG_INTERVALS"); } }

        public string BTN_TREND_GOTO { get { return _LanguageManager.GetString("BTN_TREND_GOTO"); } }

        public string BTN_TREND_GOTO_CURRENT_VAL { get { return _LanguageManager.GetString("BTN_TREND_GOTO_CURRENT_VAL"); } }

        public string BTN_TREND_RESTORE_DEFAULT_VIEW { get { return _LanguageManager.GetString("BTN_TREND_RESTORE_DEFAULT_VIEW"); } }

        public string BTN_STATISTIC_TAB_RENAME { get { return _LanguageManager.GetString("BTN_STATISTIC_TAB_RENAME"); } }

        public string BTN_STATISTIC_TAB_DUPLICATE { get { return _LanguageManager.GetString("BTN_STATISTIC_TAB_DUPLICATE"); } }

        public string BTN_STATISTIC_TAB_CLOSE { get { return _LanguageManager.GetString("BTN_STATISTIC_TAB_CLOSE"); } }

        public string TXT_INTERVAL_CONFIG { get { return _LanguageManager.GetString("TXT_INTERVAL_CONFIG"); } }

        public string TXT_INTERVAL_CONFIG_HINT { get { return _LanguageManager.GetString("TXT_INTERVAL_CONFIG_HINT"); } }

        public string TXT_POLLING_INTERVAL { get { return _LanguageManager.GetString("TXT_POLLING_INTERVAL"); } }

        public string TXT_UPDATE_INTERVAL { get { return _LanguageManager.GetString("TXT_UPDATE_INTERVAL"); } }

        public string TXT_TREND_GOTO_DATETIME { get { return _LanguageManager.GetString("TXT_TREND_GOTO_DATETIME"); } }

        public string TXT_EXPORT_CONFIG { get { return _LanguageManager.GetString("TXT_EXPORT_CONFIG"); } }

        public string TXT_EXPORT_INTERVAL { get { return _LanguageManager.GetString("TXT_EXPORT_INTERVAL"); } }

        public string TXT_EXPORT_TIMESTAMP_RANGE { get { return _LanguageManager.GetString("TXT_EXPORT_TIMESTAMP_RANGE"); } }

        public string TXT_EXPORT_FILE { get { return _LanguageManager.GetString("TXT_EXPORT_FILE"); } }

        public string TXT_EXPORT_FILES { get { return _LanguageManager.GetString("TXT_EXPORT_FILES"); } }

        public string TXT_EXPORT_MODE { get { return _LanguageManager.GetString("TXT_EXPORT_MODE"); } }

        public string TXT_EXPORT_MODE_ALL { get { return _LanguageManager.GetString("TXT_EXPORT_MODE_ALL"); } }

        public string TXT_EXPORT_MODE_CURRENT { get { return _LanguageManager.GetString("TXT_EXPORT_MODE_CURRENT"); } }

        public string TXT_EXPORT_MODE_CURRENT_HINT { get { return _LanguageManager.GetString("TXT_EXPORT_MODE_CURRENT_HINT"); } }

        public string BTN_EXPORT_START { get { return _LanguageManager.GetString("BTN_EXPORT_START"); } }

        /// <summary>
        /// These are labels only. Whether times appear in 24-hour form is a separate cached value,
        /// Is24HourTimeFormat, which changes together with these texts on a language change.
        /// </summary>
        public string TXT_SELECT_DATE { get { return _LanguageManager.GetString("TXT_SELECT_DATE"); } }

        public string TXT_SELECT_TIME { get { return _LanguageManager.GetString("TXT_SELECT_TIME"); } }

        public string BTN_EXPORT_SELECT_FILE_PATH_TOOLTIP { get { return _LanguageManager.GetString("BTN_EXPORT_SELECT_FILE_PATH_TOOLTIP"); } }

        public string TXT_TREND_TIME_DIFF { get { return _LanguageManager.GetString("TXT_TREND_TIME_DIFF"); } }

        public string TXT_TREND_TIME_DIFF_TOOLTIP { get { return _LanguageManager.GetString("TXT_TREND_TIME_DIFF_TOOLTIP"); } }

        public string TXT_TREND_TAB_NO_LINES_AVAILABLE { get { return _LanguageManager.GetString("TXT_TREND_TAB_NO_LINES_AVAILABLE"); } }

        public string TXT_TREND_TAB_NO_LINES_SELECTED { get { return _LanguageManager.GetString("TXT_TREND_TAB_NO_LINES_SELECTED"); } }

        public string NOTIFY_AUTO_EXPORT_STARTED { get { return _LanguageManager.GetString("NOTIFY_AUTO_EXPORT_STARTED"); } }

        public string NOTIFY_AUTO_EXPORT_FINISHED { get { return _LanguageManager.GetString("NOTIFY_AUTO_EXPORT_FINISHED"); } }

        public string NOTIFY_AUTO_EXPORT_FAILED_TITLE { get { return _LanguageManager.GetString("NOTIFY_AUTO_EXPORT_FAILED_TITLE"); } }

        public string NOTIFY_AUTO_EXPORT_FAILED_MSG { get { return _LanguageManager.GetString("NOTIFY_AUTO_EXPORT_FAILED_MSG"); } }

        public string NOTIFY_CONFIG_EXPORT_STARTED { get { return _LanguageManager.GetString("NOTIFY_CONFIG_EXPORT_STARTED"); } }

        public string NOTIFY_CONFIG_EXPORT_FINISHED { get { return _LanguageManager.GetString("NOTIFY_CONFIG_EXPORT_FINISHED"); } }

        public string NOTIFY_EXPORT_TREND_CONFIG_SUCCESS { get { return _LanguageManager.GetString("NOTIFY_EXPORT_TREND_CONFIG_SUCCESS"); } }

        public string DIAG_EXPORT_TREND_CONFIG_ERROR_TITLE { get { return _LanguageManager.GetString("DIAG_EXPORT_TREND_CONFIG_ERROR_TITLE"); } }

        public string DIAG_EXPORT_TREND_CONFIG_ERROR_MSG { get { return _LanguageManager.GetString("DIAG_EXPORT_TREND_CONFIG_ERROR_MSG"); } }

        public string DIAG_IMPORT_TREND_CONFIG_ERROR_TITLE { get { return _LanguageManager.GetString("DIAG_IMPORT_TREND_CONFIG_ERROR_TITLE"); } }

        public string DIAG_IMPORT_TREND_CONFIG_ERROR_MSG { get { return _LanguageManager.GetString("DIAG_IMPORT_TREND_CONFIG_ERROR_MSG"); } }

        public string TXT_DIAG_EXPORT_CONFIG_ERROR_TITLE { get { return _LanguageManager.GetString("TXT_DIAG_EXPORT_CONFIG_ERROR_TITLE"); } }

        public string NOTIFY_EXPORT_SCHEMA_PAGE_SUCCESS { get { return _LanguageManager.GetString("NOTIFY_EXPORT_SCHEMA_PAGE_SUCCESS"); } }

        public string BTN_SPLIT_SCREEN_OPEN { get { return _LanguageManager.GetString("BTN_SPLIT_SCREEN_OPEN"); } }

        public string BTN_SPLIT_SCREEN_CLOSE { get { return _LanguageManager.GetString("BTN_SPLIT_SCREEN_CLOSE"); } }

        public string BTN_CONTEXT_MENU_IMPORT { get { return _LanguageManager.GetString("BTN_CONTEXT_MENU_IMPORT"); } }

        public string BTN_CONTEXT_MENU_CONN_OPEN { get { return _LanguageManager.GetString("BTN_CONTEXT_MENU_CONN_OPEN"); } }

        public string TXT_STATISTICTAB_RENAME { get { return _LanguageManager.GetString("TXT_STATISTICTAB_RENAME"); } }

        public string TXT_STATISTICTAB_ADD { get { return _LanguageManager.GetString("TXT_STATISTICTAB_ADD"); } }

        public string TXT_STATISTICTAB_CLOSE { get { return _LanguageManager.GetString("TXT_STATISTICTAB_CLOSE"); } }

        public string BTN_TREND_EXPORT { get { return _LanguageManager.GetString("BTN_TREND_EXPORT"); } }

        public string BTN_TREND_CONFIG_EXPORT { get { return _LanguageManager.GetString("BTN_TREND_CONFIG_EXPORT"); } }

        public string BTN_TREND_CONFIG_IMPORT { get { return _LanguageManager.GetString("BTN_TREND_CONFIG_IMPORT"); } }

        public string TXT_EMPTY_SPLIT_PANEL_TITLE { get { return _LanguageManager.GetString("TXT_EMPTY_SPLIT_PANEL_TITLE"); } }

        public string TXT_EMPTY_SPLIT_PANEL { get { return _LanguageManager.GetString("TXT_EMPTY_SPLIT_PANEL"); } }

        public string TXT_EMPTY_SPLIT_PANEL_HIDDEN_TABS { get { return _LanguageManager.GetString("TXT_EMPTY_SPLIT_PANEL_HIDDEN_TABS"); } }

        public string TXT_EMPTY_SPLIT_PANEL_UNHIDE_TAB { get { return _LanguageManager.GetString("TXT_EMPTY_SPLIT_PANEL_UNHIDE_TAB"); } }

        public string TXT_SPLIT_SCREEN_CLOSE_NON_EMPTY_TITLE { get { return _LanguageManager.GetString("TXT_SPLIT_SCREEN_CLOSE_NON_EMPTY_TITLE"); } }

        public string TXT_SPLIT_SCREEN_CLOSE_NON_EMPTY_MSG { get { return _LanguageManager.GetString("TXT_SPLIT_SCREEN_CLOSE_NON_EMPTY_MSG"); } }

        public string BTN_SPLIT_SCREEN_CLOSE_NON_EMPTY_CLOSE { get { return _LanguageManager.GetString("BTN_SPLIT_SCREEN_CLOSE_NON_EMPTY_CLOSE"); } }

        public string BTN_SPLIT_SCREEN_CLOSE_NON_EMPTY_MOVE { get { return _LanguageManager.GetString("BTN_SPLIT_SCREEN_CLOSE_NON_EMPTY_MOVE"); } }

        /// <summary>
        /// The key is passed exactly as written here, letters included, so the language source must
        /// contain an entry spelled the same way for this text to be found.
        /// </summary>
        public string TXT_TAB_CLOSE_DIAG_CURRENLTY_CONNECTION_IN_USE_TITLE { get { return _LanguageManager.GetString("TXT_TAB_CLOSE_DIAG_CURRENLTY_CONNECTION_IN_USE_TITLE"); } }

        public string TXT_TAB_CLOSE_DIAG_CURRENLTY_CONNECTION_IN_USE_EXPORT_MSG { get { return _LanguageManager.GetString("TXT_TAB_CLOSE_DIAG_CURRENLTY_CONNECTION_IN_USE_EXPORT_MSG"); } }

        public string TXT_TAB_CLOSE_DIAG_CURRENLTY_CONNECTION_IN_USE_AUTO_EXPORT_ENABLED_MSG { get { return _LanguageManager.GetString("TXT_TAB_CLOSE_DIAG_CURRENLTY_CONNECTION_IN_USE_AUTO_EXPORT_ENABLED_MSG"); } }

        public string TXT_DIAG_TAB_CLOSE_FAILED_TITLE { get { return _LanguageManager.GetString("TXT_DIAG_TAB_CLOSE_FAILED_TITLE"); } }

        public string TXT_DIAG_TAB_CLOSE_FAILED_MSG { get { return _LanguageManager.GetString("TXT_DIAG_TAB_CLOSE_FAILED_MSG"); } }

        public string TXT_DIAG_TAB_CLOSE_PREVENTED_MSG { get { return _LanguageManager.GetString("TXT_DIAG_TAB_CLOSE_PREVENTED_MSG"); } }

        public string BTN_TAB_CLOSE { get { return _LanguageManager.GetString("BTN_TAB_CLOSE"); } }

        public string BTN_TAB_HIDE { get { return _LanguageManager.GetString("BTN_TAB_HIDE"); } }

        public string BTN_TAB_EXPOSE { get { return _LanguageManager.GetString("BTN_TAB_EXPOSE"); } }

        public string BTN_TAB_RENAME { get { return _LanguageManager.GetString("BTN_TAB_RENAME"); } }

        public string BTN_TAB_FORCE { get { return _LanguageManager.GetString("BTN_TAB_FORCE"); } }

        public string TXT_FILE_TAB_RENAME { get { return _LanguageManager.GetString("TXT_FILE_TAB_RENAME"); } }

        public string TXT_CONNECTION_RENAME { get { return _LanguageManager.GetString("TXT_CONNECTION_RENAME"); } }

        public string BTN_TAB_DUPLICATE { get { return _LanguageManager.GetString("BTN_TAB_DUPLICATE"); } }

        public string BTN_CONN_FORCING { get { return _LanguageManager.GetString("BTN_CONN_FORCING"); } }

        public string BTN_CONTINUE { get { return _LanguageManager.GetString("BTN_CONTINUE"); } }

        public string BTN_CONTINUE_WITHOUT_CONNECTION { get { return _LanguageManager.GetString("BTN_CONTINUE_WITHOUT_CONNECTION"); } }

        /// <summary>
        /// Each connection type has a button text here and, further down, a separate name text such
        /// as TXT_ETHERNET. The two are independent keys and may differ.
        /// </summary>
        public string BTN_ETH_CONNECTION { get { return _LanguageManager.GetString("BTN_ETH_CONNECTION"); } }

        public string BTN_SERIAL_OVER_ETH_CONNECTION { get { return _LanguageManager.GetString("BTN_SERIAL_OVER_ETH_CONNECTION"); } }

        public string BTN_SERIAL_CONNECTION { get { return _LanguageManager.GetString("BTN_SERIAL_CONNECTION"); } }

        public string TXT_NO_FAVORITES_OR_RECENT_CONNECTIONS { get { return _LanguageManager.GetString("TXT_NO_FAVORITES_OR_RECENT_CONNECTIONS"); } }

        public string TXT_CONN_MULTISELECT { get { return _LanguageManager.GetString("TXT_CONN_MULTISELECT"); } }

        public string TXT_CONTROLTYPE { get { return _LanguageManager.GetString("TXT_CONTROLTYPE"); } }

        public string TXT_MYFAVORITES { get { return _LanguageManager.GetString("TXT_MYFAVORITES"); } }

        public string TXT_RECENTLYCONNECTED { get { return _LanguageManager.GetString("TXT_RECENTLYCONNECTED"); } }

        public string TXT_ESTABLISH_CONNECTION { get { return _LanguageManager.GetString("TXT_ESTABLISH_CONNECTION"); } }

        public string TXT_ETHERNET { get { return _LanguageManager.GetString("TXT_ETHERNET"); } }

        public string TXT_SERIAL { get { return _LanguageManager.GetString("TXT_SERIAL"); } }

        public string TXT_SERIAL_OVER_ETHERNET { get { return _LanguageManager.GetString("TXT_SERIAL_OVER_ETHERNET"); } }

        public string TXT_NO_CONNECTION_AVAILABLE { get { return _LanguageManager.GetString("TXT_NO_CONNECTION_AVAILABLE"); } }

        public string TXT_AUTHENTICATE_CONNECTION { get { return _LanguageManager.GetString("TXT_AUTHENTICATE_CONNECTION"); } }

        public string TXT_USERCODE { get { return _LanguageManager.GetString("TXT_USERCODE"); } }

        public string BTN_LOGIN { get { return _LanguageManager.GetString("BTN_LOGIN"); } }

        public string TXT_LICENSE { get { return _LanguageManager.GetString("TXT_LICENSE"); } }

        public string TXT_PROGRAM_LICENSE { get { return _LanguageManager.GetString("TXT_PROGRAM_LICENSE"); } }

        public string BTN_BROWSE { get { return _LanguageManager.GetString("BTN_BROWSE"); } }

        public string TXT_USER_AND_PASSWORD { get { return _LanguageManager.GetString("TXT_USER_AND_PASSWORD"); } }

        public string TXT_USERNAME { get { return _LanguageManager.GetString("TXT_USERNAME"); } }

        /// <summary>
        /// These are labels only. No user name, password or code passes through this class, which
        /// returns language texts and holds no user data.
        /// </summary>
        public string TXT_PASSWORD { get { return _LanguageManager.GetString("TXT_PASSWORD"); } }

        public string TXT_LOGIN_ERR_WRONG_CREDENTIALS { get { return _LanguageManager.GetString("TXT_LOGIN_ERR_WRONG_CREDENTIALS"); } }

        public string BTN_WITHOUT_LOGIN { get { return _LanguageManager.GetString("BTN_WITHOUT_LOGIN"); } }

        public string TXT_HINT_WITHOUT_LOGIN { get { return _LanguageManager.GetString("TXT_HINT_WITHOUT_LOGIN"); } }

        public string TXT_REMEMBER_LOGIN { get { return _LanguageManager.GetString("TXT_REMEMBER_LOGIN"); } }

        public string TXT_FURTHER_CONNECTION { get { return _LanguageManager.GetString("TXT_FURTHER_CONNECTION"); } }

        public string TXT_LOGIN_AUTHENTICATING { get { return _LanguageManager.GetString("TXT_LOGIN_AUTHENTICATING"); } }

        public string TXT_LOGIN_CONNECTING { get { return _LanguageManager.GetString("TXT_LOGIN_CONNECTING"); } }

        public string TXT_LOGIN_LOADING_MENU { get { return _LanguageManager.GetString("TXT_LOGIN_LOADING_MENU"); } }

        public string TXT_LOGIN_LOADING_VAL_INFO { get { return _LanguageManager.GetString("TXT_LOGIN_LOADING_VAL_INFO"); } }

        public string TXT_LOGIN_LOADING_VALUES { get { return _LanguageManager.GetString("TXT_LOGIN_LOADING_VALUES"); } }

        public string TXT_LOGIN_LOADING_INITIAL_DATA { get { return _LanguageManager.GetString("TXT_LOGIN_LOADING_INITIAL_DATA"); } }

        public string TXT_LOGIN_LOADING_LANGUAGE_FILE { get { return _LanguageManager.GetString("TXT_LOGIN_LOADING_LANGUAGE_FILE"); } }

        public string TXT_LOGIN_CHECK_TIME { get { return _LanguageManager.GetString("TXT_LOGIN_CHECK_TIME"); } }

        public string TXT_LOGIN_SYNC_TIME { get { return _LanguageManager.GetString("TXT_LOGIN_SYNC_TIME"); } }

        public string TXT_LOGIN_PROCESSING_DATA { get { return _LanguageManager.GetString("TXT_LOGIN_PROCESSING_DATA"); } }

        /// <summary>
        /// Returned as stored. If the text holds a placeholder for a count, filling it in is the
        /// caller's job, and a translation whose placeholders do not match the arguments makes
        /// string.Format throw FormatException.
        /// </summary>
        public string TXT_LOGIN_ITEMS_LOADED { get { return _LanguageManager.GetString("TXT_LOGIN_ITEMS_LOADED"); } }

        public string TXT_LOGIN_LOADING_LOGS { get { return _LanguageManager.GetString("TXT_LOGIN_LOADING_LOGS"); } }

        public string TXT_LOGIN_PAIR { get { return _LanguageManager.GetString("TXT_LOGIN_PAIR"); } }

        /// <summary>
        /// Unlike the import and export texts, no method in this class maps a result code to these
        /// login errors. A caller reads the property it needs directly, so a new error code needs a
        /// new property here as well as code that chooses it.
        /// </summary>
        public string TXT_LOGIN_ERR_NO_CONNECTION { get { return _LanguageManager.GetString("TXT_LOGIN_ERR_NO_CONNECTION"); } }

        public string TXT_LOGIN_ERR_CONNECTION_LOST { get { return _LanguageManager.GetString("TXT_LOGIN_ERR_CONNECTION_LOST"); } }

        public string TXT_LOGIN_ERR_INCOMPATIBLE { get { return _LanguageManager.GetString("TXT_LOGIN_ERR_INCOMPATIBLE"); } }

        public string TXT_LOGIN_ERR_PROTOCOL_ERROR { get { return _LanguageManager.GetString("TXT_LOGIN_ERR_PROTOCOL_ERROR"); } }

        public string TXT_LOGIN_ERR_UNKNOWN { get { return _LanguageManager.GetString("TXT_LOGIN_ERR_UNKNOWN"); } }

        public string TXT_LOGIN_ERR_LANGUAGE_FILE { get { return _LanguageManager.GetString("TXT_LOGIN_ERR_LANGUAGE_FILE"); } }

        public string TXT_LOGIN_ERR_CONFLICTING_CONNECTION { get { return _LanguageManager.GetString("TXT_LOGIN_ERR_CONFLICTING_CONNECTION"); } }

        public string TXT_LOGIN_ERR_INTERFACE { get { return _LanguageManager.GetString("TXT_LOGIN_ERR_INTERFACE"); } }

        public string TXT_LOGIN_ERR_NO_LICENSE { get { return _LanguageManager.GetString("TXT_LOGIN_ERR_NO_LICENSE"); } }

        public string TXT_LOGIN_ERR_TIME_MISMATCH_DESCRIPTION { get { return _LanguageManager.GetString("TXT_LOGIN_ERR_TIME_MISMATCH_DESCRIPTION"); } }

        public string TXT_LOGIN_ERR_TIME_MISMATCH_TITLE { get { return _LanguageManager.GetString("TXT_LOGIN_ERR_TIME_MISMATCH_TITLE"); } }

        public string TXT_LOGIN_ERR_LICENSE_EXPIRED { get { return _LanguageManager.GetString("TXT_LOGIN_ERR_LICENSE_EXPIRED"); } }

        public string TXT_LOGIN_ERR_LICENSE_NOT_VALID_YET { get { return _LanguageManager.GetString("TXT_LOGIN_ERR_LICENSE_NOT_VALID_YET"); } }

        public string TXT_LOGIN_ERR_LICENSE_INVALID_CONTENT { get { return _LanguageManager.GetString("TXT_LOGIN_ERR_LICENSE_INVALID_CONTENT"); } }

        public string TXT_LOGIN_ERR_LICENSE_INVALID_CERTIFICATE { get { return _LanguageManager.GetString("TXT_LOGIN_ERR_LICENSE_INVALID_CERTIFICATE"); } }

        public string TXT_LOGIN_ERR_LICENSE_NO_ROOT_CA { get { return _LanguageManager.GetString("TXT_LOGIN_ERR_LICENSE_NO_ROOT_CA"); } }

        public string TXT_LOGIN_ERR_LICENSE_INVALID_SIGNATURE { get { return _LanguageManager.GetString("TXT_LOGIN_ERR_LICENSE_INVALID_SIGNATURE"); } }

        public string TXT_LOGIN_ERR_LICENSE_LOAD_FAILED { get { return _LanguageManager.GetString("TXT_LOGIN_ERR_LICENSE_LOAD_FAILED"); } }

        public string TXT_LOGIN_ERR_LICENSE_RESTRICTION_DOMAIN { get { return _LanguageManager.GetString("TXT_LOGIN_ERR_LICENSE_RESTRICTION_DOMAIN"); } }

        /// <summary>
        /// These version texts are separate from TXT_DIAG_IMPORT_ERR_VERSION_OUTDATED and its
        /// partner, which the import overload returns. A connection failure and an import failure
        /// can therefore show different wording.
        /// </summary>
        public string TXT_CONNECT_ERR_VERSION_INCOMPATIBLE_DEVICE_PROTOCOL_OUTDATED { get { return _LanguageManager.GetString("TXT_CONNECT_ERR_VERSION_INCOMPATIBLE_DEVICE_PROTOCOL_OUTDATED"); } }

        public string TXT_CONNECT_ERR_VERSION_INCOMPATIBLE_VISU_UPDATE_REQUIRED { get { return _LanguageManager.GetString("TXT_CONNECT_ERR_VERSION_INCOMPATIBLE_VISU_UPDATE_REQUIRED"); } }

        public string TXT_CONNECT_ERR_INVALID_SERVER_CERT { get { return _LanguageManager.GetString("TXT_CONNECT_ERR_INVALID_SERVER_CERT"); } }

        public string TXT_LOGIN_IS_CANCELLING { get { return _LanguageManager.GetString("TXT_LOGIN_IS_CANCELLING"); } }

        public string TXT_ETHERNET_CONNECTION { get { return _LanguageManager.GetString("TXT_ETHERNET_CONNECTION"); } }

        public string TXT_ETHERNET_NETWORK { get { return _LanguageManager.GetString("TXT_ETHERNET_NETWORK"); } }

        public string TXT_IP_ADDRESS { get { return _LanguageManager.GetString("TXT_IP_ADDRESS"); } }

        public string TXT_IP_ADDRESS_OR_HOSTNAME { get { return _LanguageManager.GetString("TXT_IP_ADDRESS_OR_HOSTNAME"); } }

        public string TXT_IP_PORT { get { return _LanguageManager.GetString("TXT_IP_PORT"); } }

        public string TXT_ETHERNET_DIRECT_CONNECTION { get { return _LanguageManager.GetString("TXT_ETHERNET_DIRECT_CONNECTION"); } }

        public string TXT_DIRECT_MODE { get { return _LanguageManager.GetString("TXT_DIRECT_MODE"); } }

        public string TXT_IP_NETMASK { get { return _LanguageManager.GetString("TXT_IP_NETMASK"); } }

        public string TXT_INTERFACE { get { return _LanguageManager.GetString("TXT_INTERFACE"); } }

        /// <summary>
        /// The key is spelled ETHERNERT here and in its message partner, while the reset texts
        /// below use ETHERNET. Each literal must match its own language entry.
        /// </summary>
        public string TXT_DIAG_DIRECT_ETHERNERT_ERROR_TITLE { get { return _LanguageManager.GetString("TXT_DIAG_DIRECT_ETHERNERT_ERROR_TITLE"); } }

        public string TXT_DIAG_DIRECT_ETHERNERT_ERROR_MSG { get { return _LanguageManager.GetString("TXT_DIAG_DIRECT_ETHERNERT_ERROR_MSG"); } }

        public string TXT_DIAG_DIRECT_ETHERNET_RESET_TITLE { get { return _LanguageManager.GetString("TXT_DIAG_DIRECT_ETHERNET_RESET_TITLE"); } }

        public string TXT_DIAG_DIRECT_ETHERNET_RESET_MSG { get { return _LanguageManager.GetString("TXT_DIAG_DIRECT_ETHERNET_RESET_MSG"); } }

        public string TXT_GEN_HINT_SYSTEMCONFIGURATION_DURATION { get { return _LanguageManager.GetString("TXT_GEN_HINT_SYSTEMCONFIGURATION_DURATION"); } }

        public string TXT_DIAG_DELETE_CONNECTION_TITLE { get { return _LanguageManager.GetString("TXT_DIAG_DELETE_CONNECTION_TITLE"); } }

        public string TXT_DEL_CONN_ENTRY { get { return _LanguageManager.GetString("TXT_DEL_CONN_ENTRY"); } }

        public string TXT_DEL_BOILER_DATA { get { return _LanguageManager.GetString("TXT_DEL_BOILER_DATA"); } }

        public string TXT_DEL_SCHEMA { get { return _LanguageManager.GetString("TXT_DEL_SCHEMA"); } }

        public string TXT_DEL_TREND { get { return _LanguageManager.GetString("TXT_DEL_TREND"); } }

        public string TXT_DEL_WARN_AUTOSTART_ENTRY { get { return _LanguageManager.GetString("TXT_DEL_WARN_AUTOSTART_ENTRY"); } }

        public string TXT_DIAG_DELETE_CONNECTION_NOT_POSSIBLE_TITLE { get { return _LanguageManager.GetString("TXT_DIAG_DELETE_CONNECTION_NOT_POSSIBLE_TITLE"); } }

        public string TXT_DIAG_DELETE_CONNECTION_NOT_POSSIBLE_MSG { get { return _LanguageManager.GetString("TXT_DIAG_DELETE_CONNECTION_NOT_POSSIBLE_MSG"); } }

        /// <summary>
        /// Each hint corresponds to a TXT_PERM_ role text above by name only. The two sets are
        /// separate keys, and nothing here links a role to its hint.
        /// </summary>
        public string TXT_HINT_CONNECTION_EVERYONE { get { return _LanguageManager.GetString("TXT_HINT_CONNECTION_EVERYONE"); } }

        public string TXT_HINT_CONNECTION_CUSTOMER { get { return _LanguageManager.GetString("TXT_HINT_CONNECTION_CUSTOMER"); } }

        public string TXT_HINT_CONNECTION_EXPERT { get { return _LanguageManager.GetString("TXT_HINT_CONNECTION_EXPERT"); } }

        public string TXT_HINT_CONNECTION_SERVICE { get { return _LanguageManager.GetString("TXT_HINT_CONNECTION_SERVICE"); } }

        public string TXT_HINT_CONNECTION_DEVELOPER { get { return _LanguageManager.GetString("TXT_HINT_CONNECTION_DEVELOPER"); } }

        public string TXT_HINT_CONNECTION_NOBODY { get { return _LanguageManager.GetString("TXT_HINT_CONNECTION_NOBODY"); } }

        public string DIAG_TITLE_CONNECT_FAILED { get { return _LanguageManager.GetString("DIAG_TITLE_CONNECT_FAILED"); } }

        public string TXT_CONNECTION_PARAMETER { get { return _LanguageManager.GetString("TXT_CONNECTION_PARAMETER"); } }


        public string TXT_GEN_HINTS_DROP { get { return _LanguageManager.GetString("TXT_GEN_HINTS_DROP"); } }

        public string TXT_LOADING { get { return _LanguageManager.GetString("TXT_LOADING"); } }

        public string TXT_SEARCH { get { return _LanguageManager.GetString("TXT_SEARCH"); } }

        public string TXT_COLOR { get { return _LanguageManager.GetString("TXT_COLOR"); } }

        public string BTN_CANCEL { get { return _LanguageManager.GetString("BTN_CANCEL"); } }

        public string BTN_APPLY { get { return _LanguageManager.GetString("BTN_APPLY"); } }

        public string BTN_SAVE { get { return _LanguageManager.GetString("BTN_SAVE"); } }

        /// <summary>
        /// TXT_OFF and TXT_ON differ from TXT_OFF_LOWER and TXT_ON_LOWER further down. This class
        /// does not derive letter case, so each form is its own entry in every language.
        /// </summary>
        public string TXT_OFF { get { return _LanguageManager.GetString("TXT_OFF"); } }

        public string TXT_ON { get { return _LanguageManager.GetString("TXT_ON"); } }

        public string TXT_YES { get { return _LanguageManager.GetString("TXT_YES"); } }

        /// <summary>
        /// Separate from TXT_YES and TXT_NO. A dialog that uses these captions shows the wording
        /// stored under these keys, not the plain yes and no.
        /// </summary>
        public string BTN_YES_CONTINUE { get { return _LanguageManager.GetString("BTN_YES_CONTINUE"); } }

        public string BTN_NO_ABORT { get { return _LanguageManager.GetString("BTN_NO_ABORT"); } }

        public string TXT_NO { get { return _LanguageManager.GetString("TXT_NO"); } }

        public string TXT_BACK { get { return _LanguageManager.GetString("TXT_BACK"); } }

        public string BTN_OK { get { return _LanguageManager.GetString("BTN_OK"); } }

        public string TXT_BUSY_OVERLAY { get { return _LanguageManager.GetString("TXT_BUSY_OVERLAY"); } }

        public string BTN_CONTEXT_MENU_MORE { get { return _LanguageManager.GetString("BTN_CONTEXT_MENU_MORE"); } }

        public string TXT_DIAG_ERROR_DETAILS { get { return _LanguageManager.GetString("TXT_DIAG_ERROR_DETAILS"); } }

        /// <summary>
        /// Like every text here, this one needs an initialized manager. If an error occurs before
        /// Initialize, reading it throws NullReferenceException instead of giving a fallback title.
        /// </summary>
        public string TXT_DIAG_FALLBACK_TITLE { get { return _LanguageManager.GetString("TXT_DIAG_FALLBACK_TITLE"); } }

        public string TXT_DIAG_UNHANDLED_TITLE { get { return _LanguageManager.GetString("TXT_DIAG_UNHANDLED_TITLE"); } }

        public string TXT_DIAG_UNHANDLED_DESC { get { return _LanguageManager.GetString("TXT_DIAG_UNHANDLED_DESC"); } }

        public string TXT_TOOLTIP_COPY_TO_CLIPBOARD { get { return _LanguageManager.GetString("TXT_TOOLTIP_COPY_TO_CLIPBOARD"); } }

        /// <summary>
        /// The shutdown texts are read from the manager like all the others. After Dispose they
        /// still return texts, because the field is kept, but they no longer refresh on a language
        /// change.
        /// </summary>
        public string TXT_DIAG_SHUTDOWN_TITLE { get { return _LanguageManager.GetString("TXT_DIAG_SHUTDOWN_TITLE"); } }

        public string TXT_DIAG_SHUTDOWN_MSG { get { return _LanguageManager.GetString("TXT_DIAG_SHUTDOWN_MSG"); } }

        public string TXT_DIAG_SHUTDOWN_KILL_APPLICATION { get { return _LanguageManager.GetString("TXT_DIAG_SHUTDOWN_KILL_APPLICATION"); } }

        public string TXT_DIAG_SHUTDOWN_CLOSE_TAB { get { return _LanguageManager.GetString("TXT_DIAG_SHUTDOWN_CLOSE_TAB"); } }

        public string TXT_DIAG_SHUTDOWN_CLOSE_HIDDEN_TAB { get { return _LanguageManager.GetString("TXT_DIAG_SHUTDOWN_CLOSE_HIDDEN_TAB"); } }

        public string TXT_DIAG_SHUTDOWN_CLOSE_FILE { get { return _LanguageManager.GetString("TXT_DIAG_SHUTDOWN_CLOSE_FILE"); } }

        public string TXT_DIAG_SHUTDOWN_CLOSE_CONNECTION { get { return _LanguageManager.GetString("TXT_DIAG_SHUTDOWN_CLOSE_CONNECTION"); } }

        public string TXT_DIAG_SHUTDOWN_DIRECT_ETHERNET_RESET { get { return _LanguageManager.GetString("TXT_DIAG_SHUTDOWN_DIRECT_ETHERNET_RESET"); } }

        public string TXT_DIAG_SHUTDOWN_SHUTDOWN_EMAIL_SERVICE { get { return _LanguageManager.GetString("TXT_DIAG_SHUTDOWN_SHUTDOWN_EMAIL_SERVICE"); } }

        public string TXT_DIAG_SHUTDOWN_EXPORT_IS_ACTIVE_MSG { get { return _LanguageManager.GetString("TXT_DIAG_SHUTDOWN_EXPORT_IS_ACTIVE_MSG"); } }

        public string TXT_DIAG_SHUTDOWN_EXPORT_IS_ENABLED_TITLE { get { return _LanguageManager.GetString("TXT_DIAG_SHUTDOWN_EXPORT_IS_ENABLED_TITLE"); } }

        public string TXT_DIAG_SHUTDOWN_EXPORT_IS_ENABLED_MSG { get { return _LanguageManager.GetString("TXT_DIAG_SHUTDOWN_EXPORT_IS_ENABLED_MSG"); } }

        public string TXT_DIAG_SHUTDOWN_DISABLE_AUTO_EXPORT { get { return _LanguageManager.GetString("TXT_DIAG_SHUTDOWN_DISABLE_AUTO_EXPORT"); } }

        public string TXT_DIAG_SHUTDOWN_STOPPING_OPC_SERVER { get { return _LanguageManager.GetString("TXT_DIAG_SHUTDOWN_STOPPING_OPC_SERVER"); } }

        public string TXT_DIAG_APP_CRASH { get { return _LanguageManager.GetString("TXT_DIAG_APP_CRASH"); } }

        public string TXT_DIAG_APP_CRASH_MSG { get { return _LanguageManager.GetString("TXT_DIAG_APP_CRASH_MSG"); } }


        /// <summary>
        /// No overload of GetLocalizedErrorMessage takes a response code, so these texts are read
        /// one by one by whatever handles the response.
        /// </summary>
        public string TXT_RESPONSE_CODE_UNKNOWN_ERROR { get { return _LanguageManager.GetString("TXT_RESPONSE_CODE_UNKNOWN_ERROR"); } }

        public string TXT_RESPONSE_CODE_TIMEOUT { get { return _LanguageManager.GetString("TXT_RESPONSE_CODE_TIMEOUT"); } }

        public string TXT_RESPONSE_CODE_UNAUTHORIZED { get { return _LanguageManager.GetString("TXT_RESPONSE_CODE_UNAUTHORIZED"); } }

        public string TXT_RESPONSE_CODE_BAD_REQUEST { get { return _LanguageManager.GetString("TXT_RESPONSE_CODE_BAD_REQUEST"); } }

        public string TXT_RESPONSE_CODE_INVALID_RESPONSE { get { return _LanguageManager.GetString("TXT_RESPONSE_CODE_INVALID_RESPONSE"); } }

        public string TXT_RESPONSE_CODE_NOT_SUPPORTED { get { return _LanguageManager.GetString("TXT_RESPONSE_CODE_NOT_SUPPORTED"); } }

        public string TXT_RESPONSE_CODE_CANCELLED { get { return _LanguageManager.GetString("TXT_RESPONSE_CODE_CANCELLED"); } }

        public string TXT_IS_CANCELLING { get { return _LanguageManager.GetString("TXT_IS_CANCELLING"); } }

        public string BTN_NUMERIC_UP_DOWN_TOOLTIP_INCREASE { get { return _LanguageManager.GetString("BTN_NUMERIC_UP_DOWN_TOOLTIP_INCREASE"); } }

        public string BTN_NUMERIC_UP_DOWN_TOOLTIP_DECREASE { get { return _LanguageManager.GetString("BTN_NUMERIC_UP_DOWN_TOOLTIP_DECREASE"); } }

        /// <summary>
        /// Returned unformatted. If it is used as a composite format string, each translation must
        /// keep its placeholder indexes within the arguments the caller passes, because
        /// string.Format throws FormatException for an index it cannot fill.
        /// </summary>
        public string FORMAT_TIME_VALUE_WITH_UNIT { get { return _LanguageManager.GetString("FORMAT_TIME_VALUE_WITH_UNIT"); } }

        public string TIME_SUFFIX { get { return _LanguageManager.GetString("TIME_SUFFIX"); } }

        public string DIAG_FEATURE_NOT_LICENSED_TITLE { get { return _LanguageManager.GetString("DIAG_FEATURE_NOT_LICENSED_TITLE"); } }

        public string DIAG_FEATURE_NOT_LICENSED_MSG { get { return _LanguageManager.GetString("DIAG_FEATURE_NOT_LICENSED_MSG"); } }

        public string TXT_HINT_LICENSE_EXPIRED { get { return _LanguageManager.GetString("TXT_HINT_LICENSE_EXPIRED"); } }

        public string TXT_HINT_LICENSE_LOAD_FAILED { get { return _LanguageManager.GetString("TXT_HINT_LICENSE_LOAD_FAILED"); } }

        public string TXT_HINT_LICENSE_INVALID { get { return _LanguageManager.GetString("TXT_HINT_LICENSE_INVALID"); } }

        public string TXT_HINT_LICENSE_NO_VISU_PERMISSION { get { return _LanguageManager.GetString("TXT_HINT_LICENSE_NO_VISU_PERMISSION"); } }

        public string TXT_HINT_LICENSE_INCOMPATIBLE_VERSION { get { return _LanguageManager.GetString("TXT_HINT_LICENSE_INCOMPATIBLE_VERSION"); } }

        public string TXT_HINT_LICENSE_NOT_ALLOWED { get { return _LanguageManager.GetString("TXT_HINT_LICENSE_NOT_ALLOWED"); } }

        public string TXT_HINT_LICENSE_NOT_FOUND { get { return _LanguageManager.GetString("TXT_HINT_LICENSE_NOT_FOUND"); } }

        public string TXT_HINT_LICENSE_APP_MAX_VERSION { get { return _LanguageManager.GetString("TXT_HINT_LICENSE_APP_MAX_VERSION"); } }

        public string TXT_HINT_LICENSE_VALID { get { return _LanguageManager.GetString("TXT_HINT_LICENSE_VALID"); } }

        public string BTN_DEMO_MODE { get { return _LanguageManager.GetString("BTN_DEMO_MODE"); } }

        public string TXT_LICENSING { get { return _LanguageManager.GetString("TXT_LICENSING"); } }

        public string TXT_LICENSE_FILE { get { return _LanguageManager.GetString("TXT_LICENSE_FILE"); } }

        public string TXT_LICENSE_FILE_PATH { get { return _LanguageManager.GetString("TXT_LICENSE_FILE_PATH"); } }

        public string TXT_LICENSE_DETAILS { get { return _LanguageManager.GetString("TXT_LICENSE_DETAILS"); } }

        public string TXT_LICENSEE { get { return _LanguageManager.GetString("TXT_LICENSEE"); } }

        public string TXT_LICENSEE_COMPANY { get { return _LanguageManager.GetString("TXT_LICENSEE_COMPANY"); } }

        public string TXT_LICENSEE_FIRST_NAME { get { return _LanguageManager.GetString("TXT_LICENSEE_FIRST_NAME"); } }

        public string TXT_LICENSEE_LAST_NAME { get { return _LanguageManager.GetString("TXT_LICENSEE_LAST_NAME"); } }

        public string TXT_LICENSEE_OCCUPATION { get { return _LanguageManager.GetString("TXT_LICENSEE_OCCUPATION"); } }

        public string TXT_LICENSEE_ID { get { return _LanguageManager.GetString("TXT_LICENSEE_ID"); } }

        public string TXT_LICENSE_ISSUER { get { return _LanguageManager.GetString("TXT_LICENSE_ISSUER"); } }

        public string TXT_LICENSE_ISSUER_COMPANY { get { return _LanguageManager.GetString("TXT_LICENSE_ISSUER_COMPANY"); } }

        public string TXT_LICENSE_ISSUER_NAME { get { return _LanguageManager.GetString("TXT_LICENSE_ISSUER_NAME"); } }

        public string TXT_LICENSE_START_DATE { get { return _LanguageManager.GetString("TXT_LICENSE_START_DATE"); } }

        public string TXT_LICENSE_END_DATE { get { return _LanguageManager.GetString("TXT_LICENSE_END_DATE"); } }

        public string TXT_LICENSE_CONTENT { get { return _LanguageManager.GetString("TXT_LICENSE_CONTENT"); } }

        public string TXT_LICENSE_VISU_FEATURE_APP { get { return _LanguageManager.GetString("TXT_LICENSE_VISU_FEATURE_APP"); } }

        public string TXT_LICENSE_VISU_FEATURES { get { return _LanguageManager.GetString("TXT_LICENSE_VISU_FEATURES"); } }

        public string TXT_LICENSE_VISU_FEATURES_UNLIMITED { get { return _LanguageManager.GetString("TXT_LICENSE_VISU_FEATURES_UNLIMITED"); } }

        public string TXT_LICENSE_VISU_FEATURES_LIMITED { get { return _LanguageManager.GetString("TXT_LICENSE_VISU_FEATURES_LIMITED"); } }

        /// <summary>
        /// The same filter-format rule applies as for the other dialog filters. A translation that
        /// drops the bar between description and pattern breaks the dialog filter.
        /// </summary>
        public string PATH_DIALOG_FILTER_LIC_FILES { get { return _LanguageManager.GetString("PATH_DIALOG_FILTER_LIC_FILES"); } }

        /// <summary>
        /// There are three expiry texts: for today, for tomorrow and for several days. The class
        /// holds no day count and does not choose among them. If the several-days text contains a
        /// placeholder, the caller supplies the number.
        /// </summary>
        public string DIAG_LICENSE_EXPIRY_TITLE { get { return _LanguageManager.GetString("DIAG_LICENSE_EXPIRY_TITLE"); } }

        public string DIAG_LICENSE_EXPIRY_TODAY { get { return _LanguageManager.GetString("DIAG_LICENSE_EXPIRY_TODAY"); } }

        public string DIAG_LICENSE_EXPIRY_TOMORROW { get { return _LanguageManager.GetString("DIAG_LICENSE_EXPIRY_TOMORROW"); } }

        public string DIAG_LICENSE_EXPIRY_MULTIPLE_DAYS { get { return _LanguageManager.GetString("DIAG_LICENSE_EXPIRY_MULTIPLE_DAYS"); } }


        public string LANG_NOT_CHANGEABLE_HINT { get { return _LanguageManager.GetString("LANG_NOT_CHANGEABLE_HINT"); } }

        public string TXT_REP_SYS_LBL_SENDERNAME { get { return _LanguageManager.GetString("TXT_REP_SYS_LBL_SENDERNAME"); } }

        public string TXT_REP_SYS_LBL_SENDERADDRESS { get { return _LanguageManager.GetString("TXT_REP_SYS_LBL_SENDERADDRESS"); } }

        /// <summary>
        /// There is one text per test outcome, with separate ones for an empty sender, an empty
        /// server and an invalid port. None of those values is checked here.
        /// </summary>
        public string EMAIL_TEST_RESULT_SUCCESS { get { return _LanguageManager.GetString("EMAIL_TEST_RESULT_SUCCESS"); } }

        public string EMAIL_TEST_RESULT_ERROR { get { return _LanguageManager.GetString("EMAIL_TEST_RESULT_ERROR"); } }

        public string EMAIL_TEST_RESULT_ERROR_SENDER_EMPTY { get { return _LanguageManager.GetString("EMAIL_TEST_RESULT_ERROR_SENDER_EMPTY"); } }

        public string EMAIL_TEST_RESULT_ERROR_SMTP_SERVER_EMPTY { get { return _LanguageManager.GetString("EMAIL_TEST_RESULT_ERROR_SMTP_SERVER_EMPTY"); } }

        public string EMAIL_TEST_RESULT_ERROR_INVALID_PORT { get { return _LanguageManager.GetString("EMAIL_TEST_RESULT_ERROR_INVALID_PORT"); } }


        public string TXT_LEAVE_SETTINGS { get { return _LanguageManager.GetString("TXT_LEAVE_SETTINGS"); } }

        public string TXT_SETTINGS_TITLE_APPL { get { return _LanguageManager.GetString("TXT_SETTINGS_TITLE_APPL"); } }

        public string TXT_SETTINGS_AUTO { get { return _LanguageManager.GetString("TXT_SETTINGS_AUTO"); } }

        public string TXT_SETTINGS_EXT_APPL { get { return _LanguageManager.GetString("TXT_SETTINGS_EXT_APPL"); } }

        public string TXT_SETTINGS_GEN { get { return _LanguageManager.GetString("TXT_SETTINGS_GEN"); } }

        public string TXT_SETTINGS_INFO { get { return _LanguageManager.GetString("TXT_SETTINGS_INFO"); } }

        public string TXT_SETTINGS_LIC { get { return _LanguageManager.GetString("TXT_SETTINGS_LIC"); } }

        public string TXT_SETTINGS_REP_SYS { get { return _LanguageManager.GetString("TXT_SETTINGS_REP_SYS"); } }

        /// <summary>
        /// This label changes with the language it selects. After a switch, the null-name
        /// notification refreshes it along with everything else.
        /// </summary>
        public string TXT_GEN_LBL_LANG { get { return _LanguageManager.GetString("TXT_GEN_LBL_LANG"); } }

        public string TXT_GEN_LBL_DEFAULT_TREND_EXPORT_PATH { get { return _LanguageManager.GetString("TXT_GEN_LBL_DEFAULT_TREND_EXPORT_PATH"); } }

        public string TXT_GEN_LBL_DEFAULT_ERROR_LOGS_EXPORT_PATH { get { return _LanguageManager.GetString("TXT_GEN_LBL_DEFAULT_ERROR_LOGS_EXPORT_PATH"); } }

        public string TXT_GEN_LBL_DEFAULT_SYS_CONFIG_EXPORT_PATH { get { return _LanguageManager.GetString("TXT_GEN_LBL_DEFAULT_SYS_CONFIG_EXPORT_PATH"); } }

        public string TXT_GEN_LBL_REP { get { return _LanguageManager.GetString("TXT_GEN_LBL_REP"); } }

        public string TXT_GEN_LBL_TERM { get { return _LanguageManager.GetString("TXT_GEN_LBL_TERM"); } }

        public string TXT_GEN_SEC_APPL { get { return _LanguageManager.GetString("TXT_GEN_SEC_APPL"); } }

        public string TXT_GEN_SEC_PROT { get { return _LanguageManager.GetString("TXT_GEN_SEC_PROT"); } }

        /// <summary>
        /// The key keeps the double underscore, and the entry in the language source must use the
        /// same sequence to be found.
        /// </summary>
        public string TXT_GEN_HINTS_BOILER__TYPE { get { return _LanguageManager.GetString("TXT_GEN_HINTS_BOILER__TYPE"); } }

        public string TXT_GEN_HINTS_BOILER_NR { get { return _LanguageManager.GetString("TXT_GEN_HINTS_BOILER_NR"); } }

        public string TXT_GEN_HINTS_BOILER_PNR { get { return _LanguageManager.GetString("TXT_GEN_HINTS_BOILER_PNR"); } }

        public string TXT_GEN_HINTS_CITY { get { return _LanguageManager.GetString("TXT_GEN_HINTS_CITY"); } }

        public string TXT_GEN_HINTS_CONN_NAME { get { return _LanguageManager.GetString("TXT_GEN_HINTS_CONN_NAME"); } }

        public string TXT_GEN_HINTS_COUNTRY { get { return _LanguageManager.GetString("TXT_GEN_HINTS_COUNTRY"); } }

        public string TXT_GEN_HINTS_CUST_NAME { get { return _LanguageManager.GetString("TXT_GEN_HINTS_CUST_NAME"); } }

        public string TXT_GEN_HINTS_CUST_NR { get { return _LanguageManager.GetString("TXT_GEN_HINTS_CUST_NR"); } }

        public string TXT_GEN_HINTS_DT { get { return _LanguageManager.GetString("TXT_GEN_HINTS_DT"); } }

        public string TXT_GEN_HINTS_FORMAT { get { return _LanguageManager.GetString("TXT_GEN_HINTS_FORMAT"); } }

        public string TXT_GEN_HINTS_FORMAT_STR { get { return _LanguageManager.GetString("TXT_GEN_HINTS_FORMAT_STR"); } }

        public string TXT_GEN_HINTS_ORDER_NR { get { return _LanguageManager.GetString("TXT_GEN_HINTS_ORDER_NR"); } }

        public string TXT_GEN_HINTS_STREET { get { return _LanguageManager.GetString("TXT_GEN_HINTS_STREET"); } }

        public string TXT_GEN_HINTS_ZIP { get { return _LanguageManager.GetString("TXT_GEN_HINTS_ZIP"); } }

        public string TXT_REP_SYS_LBL_ACTIVATED { get { return _LanguageManager.GetString("TXT_REP_SYS_LBL_ACTIVATED"); } }

        public string TXT_REP_SYS_LBL_EMAIL { get { return _LanguageManager.GetString("TXT_REP_SYS_LBL_EMAIL"); } }

        public string TXT_REP_SYS_LBL_PWD { get { return _LanguageManager.GetString("TXT_REP_SYS_LBL_PWD"); } }

        public string TXT_REP_SYS_LBL_SMTP { get { return _LanguageManager.GetString("TXT_REP_SYS_LBL_SMTP"); } }

        public string TXT_REP_SYS_LBL_USER { get { return _LanguageManager.GetString("TXT_REP_SYS_LBL_USER"); } }

        public string TXT_REP_SYS_SEC_ADDR { get { return _LanguageManager.GetString("TXT_REP_SYS_SEC_ADDR"); } }

        public string TXT_REP_SYS_SEC_TIME { get { return _LanguageManager.GetString("TXT_REP_SYS_SEC_TIME"); } }

        public string TXT_REP_SYS_LBL_TIME { get { return _LanguageManager.GetString("TXT_REP_SYS_LBL_TIME"); } }

        public string TXT_REP_SYS_LBL_TIMESEL { get { return _LanguageManager.GetString("TXT_REP_SYS_LBL_TIMESEL"); } }

        public string TXT_REP_SYS_LBL_TIMESEL_IM { get { return _LanguageManager.GetString("TXT_REP_SYS_LBL_TIMESEL_IM"); } }

        public string TXT_REP_SYS_LBL_TIMESEL_HOURLY { get { return _LanguageManager.GetString("TXT_REP_SYS_LBL_TIMESEL_HOURLY"); } }

        public string TXT_REP_SYS_LBL_TIMESEL_HOURLY_ALARM { get { return _LanguageManager.GetString("TXT_REP_SYS_LBL_TIMESEL_HOURLY_ALARM"); } }

        public string TXT_REP_SYS_SEC_SMTP { get { return _LanguageManager.GetString("TXT_REP_SYS_SEC_SMTP"); } }

        public string TXT_REP_SYS_SEC_TITLE { get { return _LanguageManager.GetString("TXT_REP_SYS_SEC_TITLE"); } }

        public string BTN_REP_SYS_TEST { get { return _LanguageManager.GetString("BTN_REP_SYS_TEST"); } }

        public string TXT_EXT_APPL_SEC_TITLE { get { return _LanguageManager.GetString("TXT_EXT_APPL_SEC_TITLE"); } }

        public string TXT_EXT_APPL_FTP_CLIENT { get { return _LanguageManager.GetString("TXT_EXT_APPL_FTP_CLIENT"); } }

        public string TXT_EXT_APPL_VNC_VIEWER { get { return _LanguageManager.GetString("TXT_EXT_APPL_VNC_VIEWER"); } }

        public string TXT_SETTINGS_OPC_HEADER { get { return _LanguageManager.GetString("TXT_SETTINGS_OPC_HEADER"); } }

        public string TXT_SETTINGS_OPC_ENABLED { get { return _LanguageManager.GetString("TXT_SETTINGS_OPC_ENABLED"); } }

        public string TXT_SETTINGS_OPC_PORT { get { return _LanguageManager.GetString("TXT_SETTINGS_OPC_PORT"); } }

        public string TXT_SETTINGS_OPC_HINT { get { return _LanguageManager.GetString("TXT_SETTINGS_OPC_HINT"); } }

        public string TXT_SETTINGS_OPC_URL { get { return _LanguageManager.GetString("TXT_SETTINGS_OPC_URL"); } }

        public string TXT_SETTINGS_OPC_USERNAME { get { return _LanguageManager.GetString("TXT_SETTINGS_OPC_USERNAME"); } }

        public string TXT_SETTINGS_OPC_PASSWORD { get { return _LanguageManager.GetString("TXT_SETTINGS_OPC_PASSWORD"); } }

        public string BTN_AUTO_ADD { get { return _LanguageManager.GetString("BTN_AUTO_ADD"); } }

        public string BTN_AUTO_ANOTHER_CONN_PLANT { get { return _LanguageManager.GetString("BTN_AUTO_ANOTHER_CONN_PLANT"); } }

        public string BTN_AUTO_ANOTHER_PLANT { get { return _LanguageManager.GetString("BTN_AUTO_ANOTHER_PLANT"); } }

        public string BTN_AUTO_LONG_PLANT_DESCR { get { return _LanguageManager.GetString("BTN_AUTO_LONG_PLANT_DESCR"); } }

        public string BTN_AUTO_PE1C { get { return _LanguageManager.GetString("BTN_AUTO_PE1C"); } }

        public string BTN_AUTO_SHORTCUT { get { return _LanguageManager.GetString("BTN_AUTO_SHORTCUT"); } }

        public string TXT_AUTO_DESCR { get { return _LanguageManager.GetString("TXT_AUTO_DESCR"); } }

        public string TXT_DIAG_MENU_ERROR { get { return _LanguageManager.GetString("TXT_DIAG_MENU_ERROR"); } }

        public string TXT_DIAG_MENU_COUNTERS { get { return _LanguageManager.GetString("TXT_DIAG_MENU_COUNTERS"); } }

        public string TXT_DIAG_MENU_TD_PARTY_APPS { get { return _LanguageManager.GetString("TXT_DIAG_MENU_TD_PARTY_APPS"); } }

        /// <summary>
        /// If these sub-folder names are joined into default paths, the default path depends on the
        /// language active at that moment. A path stored earlier still names the folder in the
        /// earlier language.
        /// </summary>
        public string TXT_DEFAULT_TREND_EXPORT_SUB_FOLDER { get { return _LanguageManager.GetString("TXT_DEFAULT_TREND_EXPORT_SUB_FOLDER"); } }

        public string TXT_DEFAULT_TREND_AUTO_EXPORT_SUB_FOLDER { get { return _LanguageManager.GetString("TXT_DEFAULT_TREND_AUTO_EXPORT_SUB_FOLDER"); } }

        public string TXT_DEFAULT_ERROR_LOGS_EXPORT_SUB_FOLDER { get { return _LanguageManager.GetString("TXT_DEFAULT_ERROR_LOGS_EXPORT_SUB_FOLDER"); } }

        public string TXT_DEFAULT_SYS_CONFIG_EXPORT_SUB_FOLDER { get { return _LanguageManager.GetString("TXT_DEFAULT_SYS_CONFIG_EXPORT_SUB_FOLDER"); } }

        public string TXT_SETTINGS_TAB_TREND { get { return _LanguageManager.GetString("TXT_SETTINGS_TAB_TREND"); } }

        public string TXT_SETTINGS_TAB_TREND_HEADER { get { return _LanguageManager.GetString("TXT_SETTINGS_TAB_TREND_HEADER"); } }

        public string TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_TARGET { get { return _LanguageManager.GetString("TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_TARGET"); } }

        public string TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_TIMEOUT { get { return _LanguageManager.GetString("TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_TIMEOUT"); } }

        /// <summary>
        /// The unit text is an entry separate from the number it follows. This class neither
        /// formats the number nor chooses between singular and plural.
        /// </summary>
        public string TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_TIMEOUT_UNIT { get { return _LanguageManager.GetString("TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_TIMEOUT_UNIT"); } }

        public string TXT_SETTINGS_TAB_TREND_MAX_CACHE { get { return _LanguageManager.GetString("TXT_SETTINGS_TAB_TREND_MAX_CACHE"); } }

        public string TXT_SETTINGS_TAB_TREND_MAX_CACHE_PER_CONN_HINT { get { return _LanguageManager.GetString("TXT_SETTINGS_TAB_TREND_MAX_CACHE_PER_CONN_HINT"); } }

        /// <summary>
        /// The key is passed with exactly this spelling. Renaming the property alone leaves the
        /// lookup as it is, while changing the literal needs the same change in every language
        /// entry.
        /// </summary>
        public string TXT_SETTINGS_TAB_TREND_MAX_CACHE_EXPLAINATION { get { return _LanguageManager.GetString("TXT_SETTINGS_TAB_TREND_MAX_CACHE_EXPLAINATION"); } }

        public string TXT_SETTINGS_TAB_TREND_MAX_CACHE_HINT_DIAG_TITLE { get { return _LanguageManager.GetString("TXT_SETTINGS_TAB_TREND_MAX_CACHE_HINT_DIAG_TITLE"); } }

        public string TXT_SETTINGS_TAB_TREND_MAX_CACHE_HINT_DIAG_MSG { get { return _LanguageManager.GetString("TXT_SETTINGS_TAB_TREND_MAX_CACHE_HINT_DIAG_MSG"); } }

        public string TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_ON_ERROR { get { return _LanguageManager.GetString("TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_ON_ERROR"); } }

        public string TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_ON_ERROR_ENABLED { get { return _LanguageManager.GetString("TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_ON_ERROR_ENABLED"); } }

        public string TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_ON_ERROR_BEFORE { get { return _LanguageManager.GetString("TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_ON_ERROR_BEFORE"); } }

        public string TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_ON_ERROR_AFTER { get { return _LanguageManager.GetString("TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_ON_ERROR_AFTER"); } }

        public string TXT_SETTINGS_TAB_MINUTES { get { return _LanguageManager.GetString("TXT_SETTINGS_TAB_MINUTES"); } }

        public string TXT_SOFTWARE_LICENSE { get { return _LanguageManager.GetString("TXT_SOFTWARE_LICENSE"); } }

        public string DIAG_INVALID_SMTP_SERVER_TITLE { get { return _LanguageManager.GetString("DIAG_INVALID_SMTP_SERVER_TITLE"); } }

        public string DIAG_INVALID_SMTP_SERVER_MSG { get { return _LanguageManager.GetString("DIAG_INVALID_SMTP_SERVER_MSG"); } }

        public string TXT_SYSTEMCONFIG_REQUEST_HEADER { get { return _LanguageManager.GetString("TXT_SYSTEMCONFIG_REQUEST_HEADER"); } }

        public string TXT_GEN_HINTS_EQUIPMENTNUMBER { get { return _LanguageManager.GetString("TXT_GEN_HINTS_EQUIPMENTNUMBER"); } }


        public string PATH_DIALOG_FILTER_EXE_FILES { get { return _LanguageManager.GetString("PATH_DIALOG_FILTER_EXE_FILES"); } }

        /// <summary>
        /// Each language name is looked up in the active language like any other text, so the list
        /// of language names itself changes on every switch. The class keeps no separate table of
        /// names.
        /// </summary>
        public string TXT_LNG_DE { get { return _LanguageManager.GetString("TXT_LNG_DE"); } }

        public string TXT_LNG_EN { get { return _LanguageManager.GetString("TXT_LNG_EN"); } }

        public string TXT_LNG_FR { get { return _LanguageManager.GetString("TXT_LNG_FR"); } }

        public string TXT_LNG_IT { get { return _LanguageManager.GetString("TXT_LNG_IT"); } }

        public string TXT_LNG_SL { get { return _LanguageManager.GetString("TXT_LNG_SL"); } }

        public string TXT_LNG_CS { get { return _LanguageManager.GetString("TXT_LNG_CS"); } }

        public string TXT_LNG_PL { get { return _LanguageManager.GetString("TXT_LNG_PL"); } }

        public string TXT_LNG_SV { get { return _LanguageManager.GetString("TXT_LNG_SV"); } }

        public string TXT_LNG_ES { get { return _LanguageManager.GetString("TXT_LNG_ES"); } }

        public string TXT_LNG_HU { get { return _LanguageManager.GetString("TXT_LNG_HU"); } }

        public string TXT_LNG_FI { get { return _LanguageManager.GetString("TXT_LNG_FI"); } }

        public string TXT_LNG_DA { get { return _LanguageManager.GetString("TXT_LNG_DA"); } }

        public string TXT_LNG_NL { get { return _LanguageManager.GetString("TXT_LNG_NL"); } }

        public string TXT_LNG_RU { get { return _LanguageManager.GetString("TXT_LNG_RU"); } }

        public string TXT_LNG_SR { get { return _LanguageManager.GetString("TXT_LNG_SR"); } }

        public string TXT_LNG_HR { get { return _LanguageManager.GetString("TXT_LNG_HR"); } }

        public string TXT_LNG_SK { get { return _LanguageManager.GetString("TXT_LNG_SK"); } }


        /// <summary>
        /// The grouping and order of these properties have no effect on lookup. Each getter stands
        /// alone, and the single null-name notification reaches all of them.
        /// </summary>
        public string TXT_DASHBOARD { get { return _LanguageManager.GetString("TXT_DASHBOARD"); } }

        public string TXT_SCHEMA { get { return _LanguageManager.GetString("TXT_SCHEMA"); } }

        public string TXT_AVAILABLE_VALUES { get { return _LanguageManager.GetString("TXT_AVAILABLE_VALUES"); } }

        public string TXT_FONT_SIZE_AND_COLOR { get { return _LanguageManager.GetString("TXT_FONT_SIZE_AND_COLOR"); } }

        public string TXT_BLINK { get { return _LanguageManager.GetString("TXT_BLINK"); } }

        public string TXT_ICON_AND_DESCRIPTION { get { return _LanguageManager.GetString("TXT_ICON_AND_DESCRIPTION"); } }

        public string TXT_LINK_TO_OTHER_PAGE { get { return _LanguageManager.GetString("TXT_LINK_TO_OTHER_PAGE"); } }

        public string TXT_CONDITIONAL_FORMATTING { get { return _LanguageManager.GetString("TXT_CONDITIONAL_FORMATTING"); } }

        public string TXT_FONT_WHEN_LOWER { get { return _LanguageManager.GetString("TXT_FONT_WHEN_LOWER"); } }

        public string TXT_FONT_WHEN_HIGHER { get { return _LanguageManager.GetString("TXT_FONT_WHEN_HIGHER"); } }

        public string TXT_FONT_WHEN_EQUALS_TRUE { get { return _LanguageManager.GetString("TXT_FONT_WHEN_EQUALS_TRUE"); } }

        public string TXT_FONT_WHEN_EQUALS_ON { get { return _LanguageManager.GetString("TXT_FONT_WHEN_EQUALS_ON"); } }

        public string TXT_FORMATION { get { return _LanguageManager.GetString("TXT_FORMATION"); } }

        public string TXT_DELETE_VALUE { get { return _LanguageManager.GetString("TXT_DELETE_VALUE"); } }

        public string TXT_GENERAL { get { return _LanguageManager.GetString("TXT_GENERAL"); } }

        public string TXT_SCHEMA_DELETE_CONFIRMATION_MSG { get { return _LanguageManager.GetString("TXT_SCHEMA_DELETE_CONFIRMATION_MSG"); } }

        public string TXT_SCHEMA_SAVE_PAGE_FILE_FILTER { get { return _LanguageManager.GetString("TXT_SCHEMA_SAVE_PAGE_FILE_FILTER"); } }

        public string DIAG_SCHEMA_EXPORT_FAILED_TITLE { get { return _LanguageManager.GetString("DIAG_SCHEMA_EXPORT_FAILED_TITLE"); } }

        public string DIAG_SCHEMA_IMPORT_FAILED_TITLE { get { return _LanguageManager.GetString("DIAG_SCHEMA_IMPORT_FAILED_TITLE"); } }

        public string BTN_SCHEMA_CREATE_PAGE { get { return _LanguageManager.GetString("BTN_SCHEMA_CREATE_PAGE"); } }

        public string BTN_SCHEMA_DELETE_PAGE { get { return _LanguageManager.GetString("BTN_SCHEMA_DELETE_PAGE"); } }

        public string BTN_SCHEMA_EDIT_PAGE { get { return _LanguageManager.GetString("BTN_SCHEMA_EDIT_PAGE"); } }

        public string BTN_SCHEMA_EXPORT { get { return _LanguageManager.GetString("BTN_SCHEMA_EXPORT"); } }

        public string BTN_SCHEMA_IMPORT { get { return _LanguageManager.GetString("BTN_SCHEMA_IMPORT"); } }

        public string BTN_SCHEMA_RENAME_PAGE { get { return _LanguageManager.GetString("BTN_SCHEMA_RENAME_PAGE"); } }

        public string BTN_SCHEMA_REPLACE_IMAGE { get { return _LanguageManager.GetString("BTN_SCHEMA_REPLACE_IMAGE"); } }

        public string BTN_SCHEMA_JUMP_TO_LINKED_PAGE { get { return _LanguageManager.GetString("BTN_SCHEMA_JUMP_TO_LINKED_PAGE"); } }

        public string TXT_SCHEMA_OPEN_BACKGROUND_FILE_FILTER { get { return _LanguageManager.GetString("TXT_SCHEMA_OPEN_BACKGROUND_FILE_FILTER"); } }

        public string TXT_SCHEMA_PAGELINK_NO_SELECTION { get { return _LanguageManager.GetString("TXT_SCHEMA_PAGELINK_NO_SELECTION"); } }

        public string DIAG_SCHEMA_IN_EDIT_MODE_WARNING_TITLE { get { return _LanguageManager.GetString("DIAG_SCHEMA_IN_EDIT_MODE_WARNING_TITLE"); } }

        public string DIAG_SCHEMA_IMPORT_WARNING_MSG { get { return _LanguageManager.GetString("DIAG_SCHEMA_IMPORT_WARNING_MSG"); } }

        public string DIAG_SCHEMA_DELETE_WARNING_MSG { get { return _LanguageManager.GetString("DIAG_SCHEMA_DELETE_WARNING_MSG"); } }

        public string DIAG_SCHEMA_NAVIGATE_INVALID_TITLE { get { return _LanguageManager.GetString("DIAG_SCHEMA_NAVIGATE_INVALID_TITLE"); } }

        public string DIAG_SCHEMA_NAVIGATE_INVALID_MSG { get { return _LanguageManager.GetString("DIAG_SCHEMA_NAVIGATE_INVALID_MSG"); } }

        public string TXT_COMPONENTS { get { return _LanguageManager.GetString("TXT_COMPONENTS"); } }

        public string TXT_NO_COMPONENTS_AVAILABLE { get { return _LanguageManager.GetString("TXT_NO_COMPONENTS_AVAILABLE"); } }

        public string TXT_VALUE_SET_IN_PROGRESS { get { return _LanguageManager.GetString("TXT_VALUE_SET_IN_PROGRESS"); } }

        public string TXT_VALUE_SET_SUCCESS { get { return _LanguageManager.GetString("TXT_VALUE_SET_SUCCESS"); } }

        public string TXT_VALUE_SET_NOT_ALL_VALUES_SET { get { return _LanguageManager.GetString("TXT_VALUE_SET_NOT_ALL_VALUES_SET"); } }

        public string TXT_FORCE_VALUE_FORCING_NOT_ENABLED { get { return _LanguageManager.GetString("TXT_FORCE_VALUE_FORCING_NOT_ENABLED"); } }

        /// <summary>
        /// The abbreviated min and max texts are separate from TXT_MIN_VALUE and TXT_MAX_VALUE
        /// above. Shortening is never derived here, so each language supplies both forms.
        /// </summary>
        public string TXT_ABBR_MIN_VALUE { get { return _LanguageManager.GetString("TXT_ABBR_MIN_VALUE"); } }

        public string TXT_ABBR_MAX_VALUE { get { return _LanguageManager.GetString("TXT_ABBR_MAX_VALUE"); } }

        public string TXT_ABBR_MIN_REF_VALUE { get { return _LanguageManager.GetString("TXT_ABBR_MIN_REF_VALUE"); } }

        public string TXT_ABBR_MAX_REF_VALUE { get { return _LanguageManager.GetString("TXT_ABBR_MAX_REF_VALUE"); } }

        public string TXT_VALUE_UNTIL_NOW { get { return _LanguageManager.GetString("TXT_VALUE_UNTIL_NOW"); } }

        public string TXT_VALUE_AUTO { get { return _LanguageManager.GetString("TXT_VALUE_AUTO"); } }

        public string TXT_DEFAULT_VALUE { get { return _LanguageManager.GetString("TXT_DEFAULT_VALUE"); } }

        public string BTN_SET_DEFAULT_VALUE { get { return _LanguageManager.GetString("BTN_SET_DEFAULT_VALUE"); } }

        public string TXT_EXTENDED_RANGE_DEVELOPER { get { return _LanguageManager.GetString("TXT_EXTENDED_RANGE_DEVELOPER"); } }

        public string TXT_CHANGE_PARAMETER_TOOLTIP { get { return _LanguageManager.GetString("TXT_CHANGE_PARAMETER_TOOLTIP"); } }

        public string TXT_SELECTION_PARAMETER_DEFAULT_HINT { get { return _LanguageManager.GetString("TXT_SELECTION_PARAMETER_DEFAULT_HINT"); } }

        public string TXT_DIAG_COMPONENTS_LOADING_FAILED_TITLE { get { return _LanguageManager.GetString("TXT_DIAG_COMPONENTS_LOADING_FAILED_TITLE"); } }

        public string TXT_DIAG_COMPONENTS_LOADING_FAILED_MSG { get { return _LanguageManager.GetString("TXT_DIAG_COMPONENTS_LOADING_FAILED_MSG"); } }

        public string TXT_MODULE_ADDRESS { get { return _LanguageManager.GetString("TXT_MODULE_ADDRESS"); } }

        public string TXT_MODULE_SENSOR { get { return _LanguageManager.GetString("TXT_MODULE_SENSOR"); } }

        public string TXT_AUTOMATIC { get { return _LanguageManager.GetString("TXT_AUTOMATIC"); } }

        public string TXT_ON_LOWER { get { return _LanguageManager.GetString("TXT_ON_LOWER"); } }

        public string TXT_OFF_LOWER { get { return _LanguageManager.GetString("TXT_OFF_LOWER"); } }

        public string TXT_DIGITAL_VALUE_STATUS { get { return _LanguageManager.GetString("TXT_DIGITAL_VALUE_STATUS"); } }

        public string BTN_SIDE_NAV_TOOLTIP_DASHBOARD { get { return _LanguageManager.GetString("BTN_SIDE_NAV_TOOLTIP_DASHBOARD"); } }

        public string BTN_SIDE_NAV_TOOLTIP_TREND { get { return _LanguageManager.GetString("BTN_SIDE_NAV_TOOLTIP_TREND"); } }

        public string BTN_SIDE_NAV_TOOLTIP_COMPONENTS { get { return _LanguageManager.GetString("BTN_SIDE_NAV_TOOLTIP_COMPONENTS"); } }

        public string BTN_SIDE_NAV_TOOLTIP_MANUAL_OPERATION { get { return _LanguageManager.GetString("BTN_SIDE_NAV_TOOLTIP_MANUAL_OPERATION"); } }

        public string BTN_SIDE_NAV_TOOLTIP_DIAGNOSIS { get { return _LanguageManager.GetString("BTN_SIDE_NAV_TOOLTIP_DIAGNOSIS"); } }

        public string BTN_SIDE_NAV_TOOLTIP_CONFIGURATION { get { return _LanguageManager.GetString("BTN_SIDE_NAV_TOOLTIP_CONFIGURATION"); } }

        public string TXT_DIAGNOSIS { get { return _LanguageManager.GetString("TXT_DIAGNOSIS"); } }

        public string TXT_DIAG_FILTER { get { return _LanguageManager.GetString("TXT_DIAG_FILTER"); } }

        public string TXT_DIAG_FILTER_INFO { get { return _LanguageManager.GetString("TXT_DIAG_FILTER_INFO"); } }

        public string TXT_DIAG_FILTER_WARNING { get { return _LanguageManager.GetString("TXT_DIAG_FILTER_WARNING"); } }

        public string TXT_DIAG_FILTER_ERROR { get { return _LanguageManager.GetString("TXT_DIAG_FILTER_ERROR"); } }

        public string TXT_DIAG_FILTER_ALARM { get { return _LanguageManager.GetString("TXT_DIAG_FILTER_ALARM"); } }

        public string TXT_DIAG_MSG_TYP { get { return _LanguageManager.GetString("TXT_DIAG_MSG_TYP"); } }

        public string TXT_DIAG_MSG_CODE { get { return _LanguageManager.GetString("TXT_DIAG_MSG_CODE"); } }

        public string TXT_DIAG_MSG_STATUS { get { return _LanguageManager.GetString("TXT_DIAG_MSG_STATUS"); } }

        public string TXT_DIAG_MSG_TIMESTAMP { get { return _LanguageManager.GetString("TXT_DIAG_MSG_TIMESTAMP"); } }

        public string TXT_DIAG_MSG_SCOPE { get { return _LanguageManager.GetString("TXT_DIAG_MSG_SCOPE"); } }

        public string TXT_DIAG_MSG_TEXT { get { return _LanguageManager.GetString("TXT_DIAG_MSG_TEXT"); } }

        /// <summary>
        /// There is one getter per state, scope and type value, and the class maps no enum to them.
        /// A caller picks the property, and a new value needs both a property and a language entry.
        /// </summary>
        public string ERRORENTRYSTATE_UNKNOWN { get { return _LanguageManager.GetString("ERRORENTRYSTATE_UNKNOWN"); } }

        public string ERRORENTRYSTATE_PRESENT { get { return _LanguageManager.GetString("ERRORENTRYSTATE_PRESENT"); } }

        public string ERRORENTRYSTATE_ACKNOWLEDGED { get { return _LanguageManager.GetString("ERRORENTRYSTATE_ACKNOWLEDGED"); } }

        public string ERRORENTRYSTATE_SOLVED { get { return _LanguageManager.GetString("ERRORENTRYSTATE_SOLVED"); } }

        public string ERRORENTRYSTATE_DELETED { get { return _LanguageManager.GetString("ERRORENTRYSTATE_DELETED"); } }

        public string ERRORENTRYSCOPE_UNKNOWN { get { return _LanguageManager.GetString("ERRORENTRYSCOPE_UNKNOWN"); } }

        public string ERRORENTRYSCOPE_BOILER { get { return _LanguageManager.GetString("ERRORENTRYSCOPE_BOILER"); } }

        public string ERRORENTRYSCOPE_DELIVERY { get { return _LanguageManager.GetString("ERRORENTRYSCOPE_DELIVERY"); } }

        public string ERRORENTRYSCOPE_ENVIRONMENT { get { return _LanguageManager.GetString("ERRORENTRYSCOPE_ENVIRONMENT"); } }

        public string ERRORENTRYSCOPE_HYDRAULICS { get { return _LanguageManager.GetString("ERRORENTRYSCOPE_HYDRAULICS"); } }

        public string ERRORENTRYSCOPE_MODULES { get { return _LanguageManager.GetString("ERRORENTRYSCOPE_MODULES"); } }

        public string ERRORENTRYTYPE_ALERT { get { return _LanguageManager.GetString("ERRORENTRYTYPE_ALERT"); } }

        public string ERRORENTRYTYPE_ERROR { get { return _LanguageManager.GetString("ERRORENTRYTYPE_ERROR"); } }

        public string ERRORENTRYTYPE_WARNING { get { return _LanguageManager.GetString("ERRORENTRYTYPE_WARNING"); } }

        public string ERRORENTRYTYPE_INFO { get { return _LanguageManager.GetString("ERRORENTRYTYPE_INFO"); } }

        public string TXT_DIAG_NO_ENTRIES { get { return _LanguageManager.GetString("TXT_DIAG_NO_ENTRIES"); } }

        public string TXT_DIAG_LOADING_ENTRIES { get { return _LanguageManager.GetString("TXT_DIAG_LOADING_ENTRIES"); } }

        public string TXT_DIAG_START_EXTERNAL_APP { get { return _LanguageManager.GetString("TXT_DIAG_START_EXTERNAL_APP"); } }

        public string TXT_DIAG_FTP_CLIENT { get { return _LanguageManager.GetString("TXT_DIAG_FTP_CLIENT"); } }

        public string TXT_DIAG_VNC_CLIENT { get { return _LanguageManager.GetString("TXT_DIAG_VNC_CLIENT"); } }

        public string TXT_DIAG_WEB_CLIENT { get { return _LanguageManager.GetString("TXT_DIAG_WEB_CLIENT"); } }

        public string TXT_DIAG_LOADING_ENTRIES_FAILED_TITLE { get { return _LanguageManager.GetString("TXT_DIAG_LOADING_ENTRIES_FAILED_TITLE"); } }

        public string TXT_NO_COUNTER_VALUES { get { return _LanguageManager.GetString("TXT_NO_COUNTER_VALUES"); } }

        public string NOTIFY_DIAGNOSIS_EXPORT_FINISHED { get { return _LanguageManager.GetString("NOTIFY_DIAGNOSIS_EXPORT_FINISHED"); } }

        public string NOTIFY_DIAGNOSIS_EXPORT_STARTED { get { return _LanguageManager.GetString("NOTIFY_DIAGNOSIS_EXPORT_STARTED"); } }

        public string DIAG_ACKNOWLEDGE_ERROR_TITLE { get { return _LanguageManager.GetString("DIAG_ACKNOWLEDGE_ERROR_TITLE"); } }

        public string DIAG_ACKNOWLEDGE_ERROR_MSG { get { return _LanguageManager.GetString("DIAG_ACKNOWLEDGE_ERROR_MSG"); } }

        public string DIAG_ACKNOWLEDGE_ERROR_SUCCESS { get { return _LanguageManager.GetString("DIAG_ACKNOWLEDGE_ERROR_SUCCESS"); } }

        public string DIAG_ERROR_MAIL_TITLE { get { return _LanguageManager.GetString("DIAG_ERROR_MAIL_TITLE"); } }

        public string DIAG_ERROR_MAIL_MESSAGE_DEFAULT { get { return _LanguageManager.GetString("DIAG_ERROR_MAIL_MESSAGE_DEFAULT"); } }

        public string DIAG_ERROR_MAIL_MESSAGE_AUTH { get { return _LanguageManager.GetString("DIAG_ERROR_MAIL_MESSAGE_AUTH"); } }

        public string TXT_PROTMETA_TITLE { get { return _LanguageManager.GetString("TXT_PROTMETA_TITLE"); } }

        public string TXT_PROTMETA_REFRESHING_VALUES { get { return _LanguageManager.GetString("TXT_PROTMETA_REFRESHING_VALUES"); } }

        public string TXT_PROTMETA_SAVING_VALUES { get { return _LanguageManager.GetString("TXT_PROTMETA_SAVING_VALUES"); } }

        public string TXT_PROTMETA_ORDER_NR { get { return _LanguageManager.GetString("TXT_PROTMETA_ORDER_NR"); } }

        public string TXT_PROTMETA_CUSTOMER_NR { get { return _LanguageManager.GetString("TXT_PROTMETA_CUSTOMER_NR"); } }

        public string TXT_PROTMETA_BOILER_NR { get { return _LanguageManager.GetString("TXT_PROTMETA_BOILER_NR"); } }

        public string TXT_PROTMETA_MANUFACTURER_NR { get { return _LanguageManager.GetString("TXT_PROTMETA_MANUFACTURER_NR"); } }

        public string TXT_PROTMETA_FUEL { get { return _LanguageManager.GetString("TXT_PROTMETA_FUEL"); } }

        public string TXT_PROTMETA_WATERCONTENT { get { return _LanguageManager.GetString("TXT_PROTMETA_WATERCONTENT"); } }

        public string TXT_PROTMETA_SERVICE { get { return _LanguageManager.GetString("TXT_PROTMETA_SERVICE"); } }

        public string TXT_PROTMETA_CUSTOMER { get { return _LanguageManager.GetString("TXT_PROTMETA_CUSTOMER"); } }

        public string TXT_PROTMETA_STREET { get { return _LanguageManager.GetString("TXT_PROTMETA_STREET"); } }

        public string TXT_PROTMETA_ZIP_CITY { get { return _LanguageManager.GetString("TXT_PROTMETA_ZIP_CITY"); } }

        public string TXT_PROTMETA_COUNTRY { get { return _LanguageManager.GetString("TXT_PROTMETA_COUNTRY"); } }

        /// <summary>
        /// Each fuel name has its own key. The class returns only the text and holds no list of
        /// fuels or codes behind these names.
        /// </summary>
        public string TXT_FUEL_PEL6 { get { return _LanguageManager.GetString("TXT_FUEL_PEL6"); } }

        public string TXT_FUEL_PELG { get { return _LanguageManager.GetString("TXT_FUEL_PELG"); } }

        public string TXT_FUEL_CHIPS_G30 { get { return _LanguageManager.GetString("TXT_FUEL_CHIPS_G30"); } }

        public string TXT_FUEL_CHIPS_G50 { get { return _LanguageManager.GetString("TXT_FUEL_CHIPS_G50"); } }

        public string TXT_FUEL_CHIPS_G100 { get { return _LanguageManager.GetString("TXT_FUEL_CHIPS_G100"); } }

        public string TXT_FUEL_FIREWOOD { get { return _LanguageManager.GetString("TXT_FUEL_FIREWOOD"); } }

        public string TXT_FUEL_SAW { get { return _LanguageManager.GetString("TXT_FUEL_SAW"); } }

        public string TXT_FUEL_MIS { get { return _LanguageManager.GetString("TXT_FUEL_MIS"); } }

        public string TXT_FUEL_VAR { get { return _LanguageManager.GetString("TXT_FUEL_VAR"); } }

        public string TXT_PROTMETA_CUST_ID_AVAILABLE { get { return _LanguageManager.GetString("TXT_PROTMETA_CUST_ID_AVAILABLE"); } }

        public string TXT_PROTMETA_CUST_ID_NOT_AVAILABLE { get { return _LanguageManager.GetString("TXT_PROTMETA_CUST_ID_NOT_AVAILABLE"); } }

        /// <summary>
        /// These are validation messages only; the checks that lead to them are not performed here.
        /// A message stored in a validation result stays in the language it was read in.
        /// </summary>
        public string TXT_PROTMETA_ERR_ORDER_ID_NAN { get { return _LanguageManager.GetString("TXT_PROTMETA_ERR_ORDER_ID_NAN"); } }

        public string TXT_PROTMETA_ERR_CUSTOMER_NAN { get { return _LanguageManager.GetString("TXT_PROTMETA_ERR_CUSTOMER_NAN"); } }

        public string TXT_PROTMETA_ERR_BOILER_NAN { get { return _LanguageManager.GetString("TXT_PROTMETA_ERR_BOILER_NAN"); } }

        public string TXT_PROTMETA_ERR_MANUFACTURER_NAN { get { return _LanguageManager.GetString("TXT_PROTMETA_ERR_MANUFACTURER_NAN"); } }

        public string TXT_PROTMETA_ERR_FUEL_EMPTY { get { return _LanguageManager.GetString("TXT_PROTMETA_ERR_FUEL_EMPTY"); } }

        public string TXT_PROTMETA_ERR_WATER_BOUNDS { get { return _LanguageManager.GetString("TXT_PROTMETA_ERR_WATER_BOUNDS"); } }

        public string TXT_PROTMETA_ERR_CUSTOMER_EMPTY { get { return _LanguageManager.GetString("TXT_PROTMETA_ERR_CUSTOMER_EMPTY"); } }

        public string TXT_PROTMETA_ERR_STREET_EMPTY { get { return _LanguageManager.GetString("TXT_PROTMETA_ERR_STREET_EMPTY"); } }

        public string TXT_PROTMETA_ERR_ZIP_EMPTY { get { return _LanguageManager.GetString("TXT_PROTMETA_ERR_ZIP_EMPTY"); } }

        public string TXT_PROTMETA_ERR_CITY_EMPTY { get { return _LanguageManager.GetString("TXT_PROTMETA_ERR_CITY_EMPTY"); } }

        public string TXT_PROTMETA_ERR_COUNTRY_EMPTY { get { return _LanguageManager.GetString("TXT_PROTMETA_ERR_COUNTRY_EMPTY"); } }

        /// <summary>
        /// A status text bound to one of these refreshes on a language change even while the status
        /// itself stays the same, because the notification names no property.
        /// </summary>
        public string TXT_CON_STATUS_UNSTABLE { get { return _LanguageManager.GetString("TXT_CON_STATUS_UNSTABLE"); } }

        public string TXT_CON_STATUS_RECONNECTING { get { return _LanguageManager.GetString("TXT_CON_STATUS_RECONNECTING"); } }

        public string TXT_CON_STATUS_DISCONNECTED { get { return _LanguageManager.GetString("TXT_CON_STATUS_DISCONNECTED"); } }

        public string TXT_IMPORTED_AT { get { return _LanguageManager.GetString("TXT_IMPORTED_AT"); } }

        /// <summary>
        /// Unit names are plain texts, and no conversion between units happens here.
        /// </summary>
        public string TXT_UNIT_MICROSECOND { get { return _LanguageManager.GetString("TXT_UNIT_MICROSECOND"); } }

        public string TXT_UNIT_MILLISECOND { get { return _LanguageManager.GetString("TXT_UNIT_MILLISECOND"); } }

        public string TXT_UNIT_SECOND { get { return _LanguageManager.GetString("TXT_UNIT_SECOND"); } }

        public string TXT_UNIT_MINUTE { get { return _LanguageManager.GetString("TXT_UNIT_MINUTE"); } }

        public string TXT_UNIT_HOUR { get { return _LanguageManager.GetString("TXT_UNIT_HOUR"); } }

        /// <summary>
        /// Singular and plural live under separate keys, TXT_DAY and TXT_DAYS, and likewise
        /// TXT_YEAR and TXT_YEARS. Choosing by count is left to the caller, since this class holds
        /// no plural rules.
        /// </summary>
        public string TXT_DAY { get { return _LanguageManager.GetString("TXT_DAY"); } }

        public string TXT_DAYS { get { return _LanguageManager.GetString("TXT_DAYS"); } }

        public string TXT_YEAR { get { return _LanguageManager.GetString("TXT_YEAR"); } }

        public string TXT_YEARS { get { return _LanguageManager.GetString("TXT_YEARS"); } }

        /// <summary>
        /// When a validation rule returns one of these texts inside a ValidationResult, WPF keeps
        /// that string. An error already shown therefore stays in the earlier language until the
        /// value is validated again.
        /// </summary>
        public string VALIDATION_TEXT_BOUNDARY_ERROR { get { return _LanguageManager.GetString("VALIDATION_TEXT_BOUNDARY_ERROR"); } }

        public string VALIDATION_NUMBER_BOUNDARY_ERROR { get { return _LanguageManager.GetString("VALIDATION_NUMBER_BOUNDARY_ERROR"); } }

        public string VALIDATION_INTEGER_INPUT { get { return _LanguageManager.GetString("VALIDATION_INTEGER_INPUT"); } }

        public string VALIDATION_CUSTOMER_ID_INPUT { get { return _LanguageManager.GetString("VALIDATION_CUSTOMER_ID_INPUT"); } }

        public string VALIDATION_IP_OR_HOST_INPUT { get { return _LanguageManager.GetString("VALIDATION_IP_OR_HOST_INPUT"); } }

        public string VALIDATION_IP_INPUT { get { return _LanguageManager.GetString("VALIDATION_IP_INPUT"); } }

        public string VALIDATION_PORT_INPUT { get { return _LanguageManager.GetString("VALIDATION_PORT_INPUT"); } }

        public string VALIDATION_GENERAL_ERROR { get { return _LanguageManager.GetString("VALIDATION_GENERAL_ERROR"); } }

        public string VALIDATION_TAB_RENAME_EMPTY_HINT_CONN { get { return _LanguageManager.GetString("VALIDATION_TAB_RENAME_EMPTY_HINT_CONN"); } }

        public string VALIDATION_TAB_RENAME_EMPTY_HINT_FILE { get { return _LanguageManager.GetString("VALIDATION_TAB_RENAME_EMPTY_HINT_FILE"); } }


        public string VALIDATION_INVALID_DATE { get { return _LanguageManager.GetString("VALIDATION_INVALID_DATE"); } }

        public string VALIDATION_INVALID_TIME { get { return _LanguageManager.GetString("VALIDATION_INVALID_TIME"); } }

        public string VALIDATION_INVALID_DIRECTORY { get { return _LanguageManager.GetString("VALIDATION_INVALID_DIRECTORY"); } }

        public string VALIDATION_INVALID_FILE_PATH { get { return _LanguageManager.GetString("VALIDATION_INVALID_FILE_PATH"); } }

        public string VALIDATION_INVALID_TIME_RANGE { get { return _LanguageManager.GetString("VALIDATION_INVALID_TIME_RANGE"); } }

        public string VALIDATION_TREND_SCALING_INVALID { get { return _LanguageManager.GetString("VALIDATION_TREND_SCALING_INVALID"); } }

        public string VALIDATION_EMPTY_INPUT { get { return _LanguageManager.GetString("VALIDATION_EMPTY_INPUT"); } }

        public string VALIDATION_OPC_INSTRUMENT_RANGE_INVALID { get { return _LanguageManager.GetString("VALIDATION_OPC_INSTRUMENT_RANGE_INVALID"); } }

        public string VALIDATION_OPC_POS_ALREADY_IN_USE { get { return _LanguageManager.GetString("VALIDATION_OPC_POS_ALREADY_IN_USE"); } }


        public string TXT_DIAG_SEND_MAIL { get { return _LanguageManager.GetString("TXT_DIAG_SEND_MAIL"); } }

        public string TXT_FILE_FOR_SENDING { get { return _LanguageManager.GetString("TXT_FILE_FOR_SENDING"); } }

        public string TXT_MAIL_COMMUNICATION_BODY { get { return _LanguageManager.GetString("TXT_MAIL_COMMUNICATION_BODY"); } }

        public string TXT_MAIL_COMMUNICATION_SUBJECT { get { return _LanguageManager.GetString("TXT_MAIL_COMMUNICATION_SUBJECT"); } }

        public string TXT_NAME { get { return _LanguageManager.GetString("TXT_NAME"); } }

        public string TXT_NAME_REQUIRED { get { return _LanguageManager.GetString("TXT_NAME_REQUIRED"); } }

        public string BTN_SEND { get { return _LanguageManager.GetString("BTN_SEND"); } }

        public string TXT_HINT_SEND_NODEFAULT { get { return _LanguageManager.GetString("TXT_HINT_SEND_NODEFAULT"); } }

        public string BTN_ADD_FILE { get { return _LanguageManager.GetString("BTN_ADD_FILE"); } }


        /// <summary>
        /// Category names are fixed getters, so a category value without a property here has no
        /// text in this class.
        /// </summary>
        public string TXT_VALUE_CATG_OTHER { get { return _LanguageManager.GetString("TXT_VALUE_CATG_OTHER"); } }

        public string TXT_VALUE_CATG_CURRENT_VALUE { get { return _LanguageManager.GetString("TXT_VALUE_CATG_CURRENT_VALUE"); } }

        public string TXT_VALUE_CATG_DIGITAL_INPUT { get { return _LanguageManager.GetString("TXT_VALUE_CATG_DIGITAL_INPUT"); } }

        public string TXT_VALUE_CATG_DIGITAL_OUTPUT { get { return _LanguageManager.GetString("TXT_VALUE_CATG_DIGITAL_OUTPUT"); } }

        public string TXT_VALUE_CATG_MANUAL_OPERATION { get { return _LanguageManager.GetString("TXT_VALUE_CATG_MANUAL_OPERATION"); } }

        public string TXT_VALUE_CATG_PARAMETER { get { return _LanguageManager.GetString("TXT_VALUE_CATG_PARAMETER"); } }

        public string TXT_VALUE_HEATING_TIME { get { return _LanguageManager.GetString("TXT_VALUE_HEATING_TIME"); } }

        public string TXT_VALUE_CATG_STATE { get { return _LanguageManager.GetString("TXT_VALUE_CATG_STATE"); } }

        public string TXT_VALUE_CATG_ANALOG_OUTPUT { get { return _LanguageManager.GetString("TXT_VALUE_CATG_ANALOG_OUTPUT"); } }

        public string TXT_VALUE_CATG_COUNTERS { get { return _LanguageManager.GetString("TXT_VALUE_CATG_COUNTERS"); } }


        /// <summary>
        /// These are texts for the font-size choices. The class maps no font-size value to them;
        /// whoever offers the choices must name these properties.
        /// </summary>
        public string ENUM_FONT_SIZE_DEFAULT { get { return _LanguageManager.GetString("ENUM_FONT_SIZE_DEFAULT"); } }

        public string ENUM_FONT_SIZE_SMALL { get { return _LanguageManager.GetString("ENUM_FONT_SIZE_SMALL"); } }

        public string ENUM_FONT_SIZE_EXTRA_SMALL { get { return _LanguageManager.GetString("ENUM_FONT_SIZE_EXTRA_SMALL"); } }

        public string ENUM_FONT_SIZE_LARGE { get { return _LanguageManager.GetString("ENUM_FONT_SIZE_LARGE"); } }

        public string ENUM_FONT_SIZE_EXTRA_LARGE { get { return _LanguageManager.GetString("ENUM_FONT_SIZE_EXTRA_LARGE"); } }


        public string TXT_DIAG_EDIT_TIMESCHEDULE_TITLE { get { return _LanguageManager.GetString("TXT_DIAG_EDIT_TIMESCHEDULE_TITLE"); } }

        public string TXT_HINT_TIMING_SAVE_FOR_DAYS { get { return _LanguageManager.GetString("TXT_HINT_TIMING_SAVE_FOR_DAYS"); } }

        public string TXT_DIAG_ADD_TIMING_PHASE_TOOLTIP { get { return _LanguageManager.GetString("TXT_DIAG_ADD_TIMING_PHASE_TOOLTIP"); } }

        public string TXT_DIAG_REMOVE_TIMING_PHASE_TOOLTIP { get { return _LanguageManager.GetString("TXT_DIAG_REMOVE_TIMING_PHASE_TOOLTIP"); } }

        public string DIAG_AUTO_LOGOUT_TITLE { get { return _LanguageManager.GetString("DIAG_AUTO_LOGOUT_TITLE"); } }

        public string DIAG_AUTO_LOGOUT_MSG { get { return _LanguageManager.GetString("DIAG_AUTO_LOGOUT_MSG"); } }

        /// <summary>
        /// The start, progress and success texts are separate reads. A progress text that is shown
        /// repeatedly calls GetString again on each read.
        /// </summary>
        public string DIAG_TRANSFER_CONFIGURATION_TITLE { get { return _LanguageManager.GetString("DIAG_TRANSFER_CONFIGURATION_TITLE"); } }

        public string DIAG_TRANSFER_CONFIGURATION_START { get { return _LanguageManager.GetString("DIAG_TRANSFER_CONFIGURATION_START"); } }

        public string DIAG_TRANSFER_CONFIGURATION_PROGRESS { get { return _LanguageManager.GetString("DIAG_TRANSFER_CONFIGURATION_PROGRESS"); } }

        public string DIAG_TRANSFER_CONFIGURATION_SUCCESS { get { return _LanguageManager.GetString("DIAG_TRANSFER_CONFIGURATION_SUCCESS"); } }

        public string DIAG_TRANSFER_NOT_SUFFICIENT_PERMISSION { get { return _LanguageManager.GetString("DIAG_TRANSFER_NOT_SUFFICIENT_PERMISSION"); } }

        /// <summary>
        /// The plural and singular failure texts use separate keys, and the caller decides which
        /// one fits.
        /// </summary>
        public string DIAG_TRANSFER_CONFIGURATION_FAILED_ENTRIES { get { return _LanguageManager.GetString("DIAG_TRANSFER_CONFIGURATION_FAILED_ENTRIES"); } }

        public string DIAG_TRANSFER_CONFIGURATION_FAILED_ENTRY { get { return _LanguageManager.GetString("DIAG_TRANSFER_CONFIGURATION_FAILED_ENTRY"); } }

        public string TXT_CONFIG_TRANSFER_WITH_FAILED_ENTRIES { get { return _LanguageManager.GetString("TXT_CONFIG_TRANSFER_WITH_FAILED_ENTRIES"); } }

        public string DIAG_CONFIG_TRANSFER_CONFIRMATION_TITLE { get { return _LanguageManager.GetString("DIAG_CONFIG_TRANSFER_CONFIRMATION_TITLE"); } }

        public string DIAG_CONFIG_TRANSFER_SAFETY_CHECK_TITLE { get { return _LanguageManager.GetString("DIAG_CONFIG_TRANSFER_SAFETY_CHECK_TITLE"); } }

        public string BTN_CONFIG_TRANSFER_CONFIRM { get { return _LanguageManager.GetString("BTN_CONFIG_TRANSFER_CONFIRM"); } }

        public string TXT_CONFIG_TRANSFER_SAFETY_CHECK_WARNING { get { return _LanguageManager.GetString("TXT_CONFIG_TRANSFER_SAFETY_CHECK_WARNING"); } }

        public string DIAG_CONFIG_TRANSFER_CONFIRMATION_MSG { get { return _LanguageManager.GetString("DIAG_CONFIG_TRANSFER_CONFIRMATION_MSG"); } }

        public string TXT_CONFIG_TRANSFER_NON_MATCHING_MANUFACTURER_ID { get { return _LanguageManager.GetString("TXT_CONFIG_TRANSFER_NON_MATCHING_MANUFACTURER_ID"); } }

        public string TXT_CONFIG_TRANSFER_NON_MATCHING_ID { get { return _LanguageManager.GetString("TXT_CONFIG_TRANSFER_NON_MATCHING_ID"); } }

        public string TXT_CONFIG_TRANSFER_NON_MATCHING_VERSION { get { return _LanguageManager.GetString("TXT_CONFIG_TRANSFER_NON_MATCHING_VERSION"); } }

        public string DIAG_CONFIG_TRANSFER_EXTRA_CONFIRMATION_MSG { get { return _LanguageManager.GetString("DIAG_CONFIG_TRANSFER_EXTRA_CONFIRMATION_MSG"); } }


        public string DIAG_SYS_CONFIG_LOADING_FAILED_TITLE { get { return _LanguageManager.GetString("DIAG_SYS_CONFIG_LOADING_FAILED_TITLE"); } }

        public string DIAG_SYS_CONFIG_LOADING_FAILED_MSG { get { return _LanguageManager.GetString("DIAG_SYS_CONFIG_LOADING_FAILED_MSG"); } }


        public string NOTIFY_OPC_SERVER_STARTED { get { return _LanguageManager.GetString("NOTIFY_OPC_SERVER_STARTED"); } }

        public string NOTIFY_OPC_SERVER_STOPPED { get { return _LanguageManager.GetString("NOTIFY_OPC_SERVER_STOPPED"); } }

        public string NOTIFY_OPC_SERVER_CLIENT_CONNECT { get { return _LanguageManager.GetString("NOTIFY_OPC_SERVER_CLIENT_CONNECT"); } }

        public string NOTIFY_OPC_SERVER_CLIENT_DISCONNECT { get { return _LanguageManager.GetString("NOTIFY_OPC_SERVER_CLIENT_DISCONNECT"); } }

        public string DIAG_OPC_SERVER_ERROR_TITLE { get { return _LanguageManager.GetString("DIAG_OPC_SERVER_ERROR_TITLE"); } }

        /// <summary>
        /// This is the last text of the class. A new text is added the same way, as a read-only
        /// getter passing its own key, and it refreshes on language changes without any further
        /// code.
        /// </summary>
        public string DIAG_OPC_SERVER_ERROR_MSG_ALREADY_IN_USE { get { return _LanguageManager.GetString("DIAG_OPC_SERVER_ERROR_MSG_ALREADY_IN_USE"); } }

        #endregion
    }
}
