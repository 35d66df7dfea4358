/*
 * Turns values of several enum types into display texts for view bindings. The public Convert
 * checks the runtime type of the bound value and hands it to the matching private overload, whose
 * switch picks a text property from the shared localization manager. Each overload sets its own
 * fallback for numbers outside the listed members, so an unmapped value comes back as the enum
 * itself, as the unknown-error text or as an empty string. Values of any other type pass through
 * untouched, and conversion back to the source is declined.
 */
using System;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.ConnectionEstablishment;
using Visualization.App.Model.Diagnosis.Errors;
using Visualization.App.Model.SystemSchema.PageData;
using System.Windows.Data;

namespace Visualization.App.View.Helper.ValueConverters
{
    /// <summary>
    /// This converter converts enum-values into resource strings
    /// that are then shown by the view. The used resource is determined
    /// by the value.
    /// </summary>
    internal class EnumToLocalizedStringConverter : IValueConverter
    {
        /// <summary>
        /// Shared instance for code that sets the converter directly; the converter holds only
        /// static fields, so one object can serve every binding.
        /// </summary>
        public static readonly EnumToLocalizedStringConverter INSTANCE = new EnumToLocalizedStringConverter();

        /// <summary>
        /// The manager is fetched once, when the type is initialized, but the text properties on it
        /// are read anew on each conversion, so each call returns whatever they hold at that
        /// moment.
        /// </summary>
        private static readonly ViewLocalizationManager LOCALIZATION = ViewLocalizationManager.Instance;

        /// <summary>
        /// Converts an enum value into a localized string.
        /// </summary>
        /// <returns>
        /// A localized string describing the value.
        /// </returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Each branch is a type pattern on the boxed value, so at most one can match and their
            // order does not change the result; a null value matches none of them and is returned
            // as null.
            if (value is Communication.Common.Values.ValueCategory valueCategory)
            {
                // Calls the private overload that takes the enum by read-only reference; the
                // public method's five parameters keep overload resolution from picking itself.
                return Convert(valueCategory);
            }
            else if (value is FontSize fontSize)
            {
                return Convert(fontSize);
            }
            else if (value is ErrorEntryState errorEntryState)
            {
                return Convert(errorEntryState);
            }
            else if (value is ErrorEntryScope errorEntryScope)
            {
                return Convert(errorEntryScope);
            }
            else if (value is ErrorEntryType errorEntryType)
            {
                return Convert(errorEntryType);
            }
            else if (value is Communication.Common.Client.ConnectResultCode connectResultCode)
            {
                return Convert(connectResultCode);
            }
            else if (value is ChangeUserState changeUserState)
            {
                // Reached after the ConnectResultCode check; the two enums map several of their
                // members to the same login error texts.
                return Convert(changeUserState);
            }
            else if (value is Communication.Common.Api.Requests.Permission permission)
            {
                return Convert(permission);
            }

            // default: return value as is
            return value;
        }

        /// <summary>
        /// Binding.DoNothing tells WPF to leave the source property as it is, so a two-way binding
        /// through this converter never writes the text back into an enum.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // do nothing
            return Binding.DoNothing;
        }

        /// <summary>
        /// Called only from the public Convert after the type check, so category is always a
        /// ValueCategory; the in modifier passes it as a read-only reference that the switch only
        /// reads.
        /// </summary>
        private static object Convert(in Communication.Common.Values.ValueCategory category)
        {
            // Unknown, Statistics and User all share the generic 'other' text, and TimeSchedule is
            // shown with the heating-time text rather than a category text. An undefined number,
            // say (ValueCategory)99, reaches the discard arm and is returned as the boxed enum, so
            // the caller receives the enum value rather than a string.
            return category switch
            {
                Communication.Common.Values.ValueCategory.Unknown => LOCALIZATION.TXT_VALUE_CATG_OTHER,
                Communication.Common.Values.ValueCategory.CurrentValue => LOCALIZATION.TXT_VALUE_CATG_CURRENT_VALUE,
                Communication.Common.Values.ValueCategory.DigitalInput => LOCALIZATION.TXT_VALUE_CATG_DIGITAL_INPUT,
                Communication.Common.Values.ValueCategory.DigitalOutput => LOCALIZATION.TXT_VALUE_CATG_DIGITAL_OUTPUT,
                Communication.Common.Values.ValueCategory.AnalogOutput => LOCALIZATION.TXT_VALUE_CATG_ANALOG_OUTPUT,
                Communication.Common.Values.ValueCategory.ManualOperation => LOCALIZATION.TXT_VALUE_CATG_MANUAL_OPERATION,
                Communication.Common.Values.ValueCategory.Parameter => LOCALIZATION.TXT_VALUE_CATG_PARAMETER,
                Communication.Common.Values.ValueCategory.Statistics => LOCALIZATION.TXT_VALUE_CATG_OTHER,  // nicht verwenden: wird derzeit nicht produziert
                Communication.Common.Values.ValueCategory.TimeSchedule => LOCALIZATION.TXT_VALUE_HEATING_TIME,
                Communication.Common.Values.ValueCategory.State => LOCALIZATION.TXT_VALUE_CATG_STATE,
                Communication.Common.Values.ValueCategory.User => LOCALIZATION.TXT_VALUE_CATG_OTHER,             // nicht verwenden: wird derzeit nicht produziert
                Communication.Common.Values.ValueCategory.CounterValue => LOCALIZATION.TXT_VALUE_CATG_COUNTERS,
                _ => category // default: return value as is
            };
        }

        /// <summary>
        /// Maps each of the five font sizes to its own text; any other number comes back as the
        /// FontSize value itself.
        /// </summary>
        private static object Convert(in FontSize fontSize)
        {
            return fontSize switch
            {
                FontSize.Default => LOCALIZATION.ENUM_FONT_SIZE_DEFAULT,
                FontSize.Small => LOCALIZATION.ENUM_FONT_SIZE_SMALL,
                FontSize.ExtraSmall => LOCALIZATION.ENUM_FONT_SIZE_EXTRA_SMALL,
                FontSize.Large => LOCALIZATION.ENUM_FONT_SIZE_LARGE,
                FontSize.ExtraLarge => LOCALIZATION.ENUM_FONT_SIZE_EXTRA_LARGE,
                _ => fontSize // default: return value as is
            };
        }

        /// <summary>
        /// Unknown has its own localized text here, unlike ErrorEntryType below, where Unknown
        /// yields an empty string.
        /// </summary>
        private static object Convert(in ErrorEntryState errorEntryState)
        {
            return errorEntryState switch
            {
                ErrorEntryState.Present => LOCALIZATION.ERRORENTRYSTATE_PRESENT,
                ErrorEntryState.Acknowledged => LOCALIZATION.ERRORENTRYSTATE_ACKNOWLEDGED,
                ErrorEntryState.Solved => LOCALIZATION.ERRORENTRYSTATE_SOLVED,
                ErrorEntryState.Deleted => LOCALIZATION.ERRORENTRYSTATE_DELETED,
                ErrorEntryState.Unknown => LOCALIZATION.ERRORENTRYSTATE_UNKNOWN,
                _ => errorEntryState // default: return value as is
            };
        }

        /// <summary>
        /// Six scopes each map to a distinct text; numbers not listed come back as the enum value
        /// itself.
        /// </summary>
        private static object Convert(in ErrorEntryScope errorEntryScope)
        {
            return errorEntryScope switch
            {
                ErrorEntryScope.Boiler => LOCALIZATION.ERRORENTRYSCOPE_BOILER,
                ErrorEntryScope.Delivery => LOCALIZATION.ERRORENTRYSCOPE_DELIVERY,
                ErrorEntryScope.Environment => LOCALIZATION.ERRORENTRYSCOPE_ENVIRONMENT,
                ErrorEntryScope.Hydraulics => LOCALIZATION.ERRORENTRYSCOPE_HYDRAULICS,
                ErrorEntryScope.Modules => LOCALIZATION.ERRORENTRYSCOPE_MODULES,
                ErrorEntryScope.Unknown => LOCALIZATION.ERRORENTRYSCOPE_UNKNOWN,
                _ => errorEntryScope // default: return value as is
            };
        }

        /// <summary>
        /// Unknown maps to an empty string, so nothing is shown for an untyped entry, while
        /// undefined numbers still fall through to the boxed enum.
        /// </summary>
        private static object Convert(in ErrorEntryType errorEntryType)
        {
            return errorEntryType switch
            {
                ErrorEntryType.Alert => LOCALIZATION.ERRORENTRYTYPE_ALERT,
                ErrorEntryType.Error => LOCALIZATION.ERRORENTRYTYPE_ERROR,
                ErrorEntryType.Warning => LOCALIZATION.ERRORENTRYTYPE_WARNING,
                ErrorEntryType.Info => LOCALIZATION.ERRORENTRYTYPE_INFO,
                ErrorEntryType.Unknown => string.Empty,
                _ => errorEntryType // default: return value as is
            };
        }

        private static object Convert(in Communication.Common.Client.ConnectResultCode connectResultCode)
        {
            // Success, InvalidHost, Cancelled and OtherProtocolLicensed give an empty string, so
            // no message appears for them. Unlike the earlier overloads, the fallback here is the
            // unknown-error text. A code added to ConnectResultCode without an arm here is
            // therefore shown as an unknown login error, not as its enum name.
            return connectResultCode switch
            {
                Communication.Common.Client.ConnectResultCode.Success => string.Empty,
                Communication.Common.Client.ConnectResultCode.UnknownError => LOCALIZATION.TXT_LOGIN_ERR_UNKNOWN,
                Communication.Common.Client.ConnectResultCode.InvalidHost => string.Empty,
                Communication.Common.Client.ConnectResultCode.ConnectionLost => LOCALIZATION.TXT_LOGIN_ERR_CONNECTION_LOST,
                Communication.Common.Client.ConnectResultCode.NotReachable => LOCALIZATION.TXT_LOGIN_ERR_NO_CONNECTION,
                Communication.Common.Client.ConnectResultCode.ProtocolError => LOCALIZATION.TXT_LOGIN_ERR_PROTOCOL_ERROR,
                Communication.Common.Client.ConnectResultCode.ControllerTypeIncompatible => LOCALIZATION.TXT_LOGIN_ERR_INCOMPATIBLE,
                Communication.Common.Client.ConnectResultCode.InvalidLoginCredentials => LOCALIZATION.TXT_LOGIN_ERR_WRONG_CREDENTIALS,
                Communication.Common.Client.ConnectResultCode.Cancelled => string.Empty,
                Communication.Common.Client.ConnectResultCode.LanguageFileError => LOCALIZATION.TXT_LOGIN_ERR_LANGUAGE_FILE,
                Communication.Common.Client.ConnectResultCode.ConflictingCacheKey => LOCALIZATION.TXT_LOGIN_ERR_CONFLICTING_CONNECTION,
                Communication.Common.Client.ConnectResultCode.InterfaceError => LOCALIZATION.TXT_LOGIN_ERR_INTERFACE,
                Communication.Common.Client.ConnectResultCode.NoLicense => LOCALIZATION.TXT_LOGIN_ERR_NO_LICENSE,
                Communication.Common.Client.ConnectResultCode.OtherProtocolLicensed => string.Empty,
                Communication.Common.Client.ConnectResultCode.VersionIncompatibleDeviceProtocolOutdated => LOCALIZATION.TXT_CONNECT_ERR_VERSION_INCOMPATIBLE_DEVICE_PROTOCOL_OUTDATED,
                Communication.Common.Client.ConnectResultCode.VersionIncompatibleVisuUpdateRequired => LOCALIZATION.TXT_CONNECT_ERR_VERSION_INCOMPATIBLE_VISU_UPDATE_REQUIRED,

                Communication.Common.Client.ConnectResultCode.InvalidServerCertificate => LOCALIZATION.TXT_CONNECT_ERR_INVALID_SERVER_CERT,

                Communication.Common.Client.ConnectResultCode.LoginLicenseExpired => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_EXPIRED,
                Communication.Common.Client.ConnectResultCode.LoginLicenseNotValidYet => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_NOT_VALID_YET,
                Communication.Common.Client.ConnectResultCode.LoginLicenseInvalidContent => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_INVALID_CONTENT,
                Communication.Common.Client.ConnectResultCode.LoginLicenseInvalidCertificate => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_INVALID_CERTIFICATE,
                Communication.Common.Client.ConnectResultCode.LoginLicenseNoRootCA => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_NO_ROOT_CA,
                Communication.Common.Client.ConnectResultCode.LoginLicenseInvalidSignature => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_INVALID_SIGNATURE,
                Communication.Common.Client.ConnectResultCode.LoginLicenseLoadFailed => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_LOAD_FAILED,
                Communication.Common.Client.ConnectResultCode.LoginLicenseNotAllowedDomainRestriction => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_RESTRICTION_DOMAIN,

                _ => LOCALIZATION.TXT_LOGIN_ERR_UNKNOWN
            };
        }

        /// <summary>
        /// The license states reuse the texts of the matching ConnectResultCode login-license
        /// codes, so both paths show identical messages, and Timeout reuses the no-connection text.
        /// States still in progress or finished without error, and any unlisted number, yield an
        /// empty string.
        /// </summary>
        private static object Convert(in ChangeUserState changeUserState)
        {
            return changeUserState switch
            {
                ChangeUserState.None => string.Empty,
                ChangeUserState.Authenticate => string.Empty,
                ChangeUserState.InvalidCredentials => LOCALIZATION.TXT_LOGIN_ERR_WRONG_CREDENTIALS,
                ChangeUserState.Cancelling => string.Empty,
                ChangeUserState.Cancelled => string.Empty,
                ChangeUserState.Timeout => LOCALIZATION.TXT_LOGIN_ERR_NO_CONNECTION,
                ChangeUserState.UnknownError => LOCALIZATION.TXT_LOGIN_ERR_UNKNOWN,
                ChangeUserState.LicenseInvalidContent => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_INVALID_CONTENT,
                ChangeUserState.LicenseNotValidYet => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_NOT_VALID_YET,
                ChangeUserState.LicenseExpired => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_EXPIRED,
                ChangeUserState.LicenseInvalidCertificate => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_INVALID_CERTIFICATE,
                ChangeUserState.LicenseNoRootCA => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_NO_ROOT_CA,
                ChangeUserState.LicenseInvalidSignature => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_INVALID_SIGNATURE,
                ChangeUserState.LicenseLoadFailed => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_LOAD_FAILED,
                ChangeUserState.LicenseNotAllowedDomainRestriction => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_RESTRICTION_DOMAIN,
                ChangeUserState.Success => string.Empty,
                _ => string.Empty
            };
        }

        /// <summary>
        /// Six permission levels map to their texts; any other number gives an empty string rather
        /// than the enum value.
        /// </summary>
        private static object Convert(in Communication.Common.Api.Requests.Permission permission)
        {
            return permission switch
            {
                Communication.Common.Api.Requests.Permission.Everyone => LOCALIZATION.TXT_PERM_EVERYONE,
                Communication.Common.Api.Requests.Permission.Customer => LOCALIZATION.TXT_PERM_CUSTOMER,
                Communication.Common.Api.Requests.Permission.Expert => LOCALIZATION.TXT_PERM_EXPERT,
                Communication.Common.Api.Requests.Permission.Service => LOCALIZATION.TXT_PERM_SERVICE,
                Communication.Common.Api.Requests.Permission.Developer => LOCALIZATION.TXT_PERM_DEVELOPER,
                Communication.Common.Api.Requests.Permission.Nobody => LOCALIZATION.TXT_PERM_NOBODY,
                _ => string.Empty
            };
        }
    }
}
