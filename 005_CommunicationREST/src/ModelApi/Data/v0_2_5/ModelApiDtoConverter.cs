/*
 * Converts between the program's value, error, login and language objects and the generated DTO
 * types of one model API version, in both directions. Outgoing calls build request payloads from
 * business objects, and incoming payloads are type-checked and mapped back; unknown enum members
 * either throw or fall back to a default, depending on the mapping. The larger part parses a UI
 * template. Facility values are parsed first into a dictionary keyed by ID, and component parsing
 * then reads that dictionary to build value descriptors, captions, the facility ID and submenu
 * trees. Most per-item parse failures are logged and counted rather than thrown, the counts end up
 * in a debug summary, and later value changes reuse the same value parsers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Common.Util;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Data;
using Communication.Common.Data.Collections;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using Communication.REST.Exceptions;
using Communication.REST.ModelApi.Data.Shared;
using static Communication.REST.ModelApi.Data.Shared.CommonDefinitions;
using static Communication.REST.ModelApi.Data.v0_2_5.ModelApiDtoConverterDefs;
using Communication.REST.ModelApi.Data.v0_2_5.Generated;
using Communication.REST.ModelApi.Protocol.Shared;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Communication.REST.ModelApi.Protocol.v0_0_1.Messages;
using Communication.REST.Utils;
using Communication.REST.Utils.Json;
using Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Path = System.IO.Path;
using Component = Communication.Common.Api.Requests.Components.Component;
using ComponentType = Communication.Common.Api.Requests.Components.ComponentType;
using Error = Communication.Common.Api.Requests.Errors.Error;
using ErrorGroup = Communication.Common.Api.Requests.Errors.ErrorGroup;
using StringSelectionOption = Communication.Common.Values.Descriptor.StringSelectionOption;
using TextId = Communication.Common.Data.Text.TextId;
using TextIdExtensions = Communication.Common.Data.Text.TextIdExtensions;
using TimeFrame = Communication.Common.Api.Requests.TimeFrame;
using ValueCategory = Communication.Common.Values.ValueCategory;
using ValueMode = Communication.Common.Values.ValueMode;
// This file contains all generated model API version specific methods and should not be included directly.
// It is intended to be included like a text template once per supported version.

#pragma warning disable 0219

namespace Communication.REST.ModelApi.Data.v0_2_5
{
    /// <summary>
    /// Derives from AbstractTemplateParser, whose Grab* helpers and SerializerSettings are used
    /// throughout. The class declares only constants, so all parsing state lives in locals, out
    /// parameters and ref counters passed between the private methods.
    /// </summary>
    internal class ModelApiDtoConverter : AbstractTemplateParser, IModelApiDtoConverter
    {
        #region constants

        /// <summary>
        /// Passed together with the schema resource name to the base constructor in the constructor
        /// further down.
        /// </summary>
        private const int VERSION_MAJOR = 0;
        private const int VERSION_MINOR = 2;
        private const int VERSION_BUILD = 5;
        private const string VERSION_STR = "0_2_5";
        /// <summary>
        /// Resource name of the UI template schema handed to the base class together with the
        /// version numbers.
        /// </summary>
        private const string UI_TEMPLATE_SCHEMA_RESOURCE = "Communication.REST.Resources.Schema.ui-templates-v0_2_5.schema.json";

        /// <summary>
        /// BuildComponent and ProcessSystemComponentFacilityId compare these names against
        /// descriptor names. They only match before UpdateValueDescriptorNames prefixes each name
        /// with the component type and index, which is why those lookups run before the renaming.
        /// </summary>
        private const string COMPONENT_CAPTION_VALUE_NAME = "componentName"; // --> TextValue
        private const string COMPONENT_STATUS_VALUE_NAME = "actualState"; // --> could be a 'NumberValue' or 'BooleanValue'
        private const string FACILITY_ID_VALUE_NAME = "facilityID";

        #endregion

        /// <summary>
        /// Rejects null before handing the whole object to the generated BaseModel parser, so a
        /// null argument never reaches the generated code.
        /// </summary>
        public IBaseModel FromJson(JObject json)
        {
            if (json == null) { throw new ArgumentNullException(nameof(json)); }
            return Generated.BaseModel.FromJson(json);
        }

        #region module methods

        /// <summary>
        /// Enum casts in C# do not check membership, so these mappings pass any integer through
        /// unchanged. An unknown code becomes an enum value without a name rather than an error.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int GetCommandCode(ModelApiCommand command)
        {
            return (int)command;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ModelApiCommand GetCommand(int commandCode)
        {
            return (ModelApiCommand)commandCode;
        }

        /// <summary>
        /// Builds the event straight from the raw code with the same unchecked cast. The payload
        /// list is handed on as given.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ModelApiEvent GetEvent(int eventCode, DateTime eventTimestamp, IReadOnlyList<IBaseModel> payload)
        {
            return new ModelApiEvent((ModelApiEventCode)eventCode, eventTimestamp, payload);
        }

        /// <summary>
        /// Maps the language to its DTO code first, so Default or an unmapped language throws
        /// before any DTO is created. The Language DTO gets a fresh GUID as its Id.
        /// </summary>
        public IBaseModel ToLanguageFileRequestPayload(Common.Data.Language language)
        {
            LanguageTypeUI languageUi = ConvertToDto(language);

            return new Generated.Language()
            {
                Id = GetNewModelId(),
                LanguageCode = languageUi
            };
        }

        /// <summary>
        /// Requires a File DTO, decodes its Base64 content to UTF-8 text and parses that text
        /// through the string overload below.
        /// </summary>
        public IReadOnlyDictionary<TextId, string> ToLanguageFile(IBaseModel baseModel)
        {
            string fileContent = DecodeFileContent(ModelApiDtoConverterUtils.EnsureTypeAndNotNull<File>(baseModel));
            return ToLanguageFile(fileContent);
        }

        /// <summary>
        /// Expects a JSON object whose 'values' object maps text IDs to texts. For example,
        /// {"values":{"a.b":"Start"}} yields one entry keyed by TextId("a.b") with the text
        /// "Start". Malformed JSON makes JObject.Parse throw, and a missing 'values' property
        /// throws ModelApiDataException.
        /// </summary>
        public override IReadOnlyDictionary<TextId, string> ToLanguageFile(string languageFileJson)
        {
            JObject valuesJson = JObject.Parse(languageFileJson).Value<JObject>("values");
            if (valuesJson == null) { throw new ModelApiDataException("Failed to find JObject 'values' in the language file."); }

            // Property values are stored via ToString. A string value gives its plain text, while
            // a nested object or array gives its JSON text instead of being rejected.
            var texts = valuesJson.Children<JProperty>().ToList();

            var values = new Dictionary<TextId, string>(valuesJson.Count);
            for (int i = 0; i < texts.Count; i++)
            {
                JProperty textJson = texts[i];
                if (textJson == null) { continue; }

                var key = new TextId(textJson.Name);
                var value = textJson.Value.ToString();
                // When two properties produce equal TextId keys, the first one is kept and later
                // ones are only logged.
                if (!values.TryAdd(key, value))
                {
                    Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(ToLanguageFile)}] Duplicate key found. Key={textJson.Name}");
                }
            }

            return values;
        }

        /// <summary>
        /// Dispatches on the credential type. A null credentials object gives a null type, matches
        /// no case and ends in the NotSupportedException like any other unsupported type.
        /// </summary>
        public IBaseModel ToChangeUserRequestPayload(LoginCredentials credentials)
        {
            switch (credentials?.Type)
            {
                case LoginCredentials.CredentialsType.License: return BuildLicenseFilePayload(credentials);
                case LoginCredentials.CredentialsType.ChangePermissionAlreadyLoggedIn: return BuildChangeUserRolePayload(credentials);
            }
            throw new NotSupportedException($"Credentials of type '{credentials?.Type}' are not supported by this version.");
        }

        /// <summary>
        /// Requires a LicenseFileData payload and maps its role, personal fields and expiry date
        /// onto a User.
        /// </summary>
        public User ToUser(IBaseModel baseModel)
        {
            return ConvertToBo(ModelApiDtoConverterUtils.EnsureTypeAndNotNull<LicenseFileData>(baseModel));
        }

        /// <summary>
        /// Turns the license check result into a login failure reason. InvalidReason None alone is
        /// not enough: the license must also be flagged valid, otherwise the result is
        /// InvalidCredentials. Usb and InternalError both collapse to UnknownError, and any reason
        /// not listed throws ModelApiDataException.
        /// </summary>
        public LoginFailureReason GetLoginStatus(IBaseModel baseModel)
        {
            LicenseFileData interpretedLicenseFile = ModelApiDtoConverterUtils.EnsureTypeAndNotNull<LicenseFileData>(baseModel);

            switch (interpretedLicenseFile.InvalidReason)
            {
                case LicenseInvalidReason.None: return interpretedLicenseFile.IsValid ? LoginFailureReason.None : LoginFailureReason.InvalidCredentials;
                case LicenseInvalidReason.InvalidLicenseContent: return LoginFailureReason.LicenseInvalidContent;
                case LicenseInvalidReason.NotValidYet: return LoginFailureReason.LicenseNotValidYet;
                case LicenseInvalidReason.Expired: return LoginFailureReason.LicenseExpired;
                case LicenseInvalidReason.InvalidCertificate: return LoginFailureReason.LicenseInvalidCertificate;
                case LicenseInvalidReason.NoRootCA: return LoginFailureReason.LicenseNoRootCA;
                case LicenseInvalidReason.InvalidSignature: return LoginFailureReason.LicenseInvalidSignature;
                case LicenseInvalidReason.Usb: return LoginFailureReason.UnknownError;
                case LicenseInvalidReason.InternalError: return LoginFailureReason.UnknownError;
                case LicenseInvalidReason.Empty: return LoginFailureReason.InvalidCredentials;
                default: throw new ModelApiDataException($"Mapping for '{interpretedLicenseFile.InvalidReason}' is not implemented!");
            }
        }
        #endregion

        #region value conversion

        /// <summary>
        /// Because this is an iterator, the null check and the NotSupportedException for other
        /// value types fire only when the caller enumerates the result, not at call time. Only
        /// TimeScheduleValue is handled, and it produces exactly one UiTimeScheduleValue.
        /// </summary>
        public IEnumerable<IBaseModel> ToBaseModel(IValue value)
        {
            if (value == null) { throw new ArgumentNullException(nameof(value)); }

            switch (value)
            {
                case TimeScheduleValue timeScheduleValue:
                {
                    // TimeFrames is pre-sized to the frame count. The V2 DTO types are used for
                    // sending, while BuildTimeScheduleValue reads incoming schedules into the
                    // non-V2 generated TimeSchedule.
                    var timeSchedule = new Generated.V2.TimeSchedule()
                    {
                        Id = GetNewModelId(),
                        TimeFrames = new List<Generated.V2.TimeFrame>(timeScheduleValue.Value.Count)
                    };
                    // Cast<TimeFrame>() throws InvalidCastException during the loop if the
                    // schedule holds a frame object that is not a TimeFrame.
                    foreach (TimeFrame timeFrame in timeScheduleValue.Value.Cast<TimeFrame>())
                    {
                        Generated.V2.TimeFrame timeFrameDto = ConvertToDto(timeFrame);
                        timeSchedule.TimeFrames.Add(timeFrameDto);
                    }
                    // Id and Editable come from the business value rather than a new GUID, so the
                    // controller can match the write to the existing value. 'TimeSchedule' is the
                    // fixed type string of the wrapper.
                    yield return new UiTimeScheduleValue()
                    {
                        Editable = timeScheduleValue.IsEditable,
                        Id = timeScheduleValue.Id,
                        Type = "TimeSchedule",
                        Value = timeSchedule
                    };
                    break;
                }
                default: throw new NotSupportedException($"Method not implemented for value of type '{value.GetType().Name}'");
            }
        }

        /// <summary>
        /// This is also an iterator, so argument and type errors surface on enumeration. Type
        /// patterns are tried top to bottom and the first match wins. Manual-capable values yield
        /// an OperationMode property and, in Manual mode only, a second ManualValue property; plain
        /// values yield a single 'Value' property.
        /// </summary>
        public IEnumerable<PropertyValue> ToValueProperties(IValue value)
        {
            if (value == null) { throw new ArgumentNullException(nameof(value)); }

            switch (value)
            {
                case ManualFloatValue manualFloatValue:
                    // Automatic mode sends just the mode switch. Manual mode sends the mode before
                    // the manual value, and callers receive them in that order.
                    switch (manualFloatValue.Mode)
                    {
                        case ValueMode.Automatic:
                            yield return new PropertyValue(value.Id, "OperationMode", PropertyValue.ModeId.Normal);
                            break;
                        case ValueMode.Manual:
                            yield return new PropertyValue(value.Id, "OperationMode", PropertyValue.ModeId.Manual);
                            yield return new PropertyValue(value.Id, "ManualValue", manualFloatValue.ManualValue);
                            break;
                        default: throw new InvalidOperationException("Value mode not implemented!");
                    }
                    break;
                case FloatValue floatValue:
                    yield return new PropertyValue(value.Id, "Value", floatValue.Value);
                    break;
                case IntValue intValue:
                    yield return new PropertyValue(value.Id, "Value", intValue.Value);
                    break;
                case BooleanValue booleanValue:
                    yield return new PropertyValue(value.Id, "Value", booleanValue.Value);
                    break;
                // DigitalValue keeps its mode and on/off state in a nested Value object, unlike
                // the other manual types, so both are read from there.
                case DigitalValue manualBoolValue:
                    switch (manualBoolValue.Value.ValueMode)
                    {
                        case ValueMode.Automatic:
                            yield return new PropertyValue(value.Id, "OperationMode", PropertyValue.ModeId.Normal);
                            break;
                        case ValueMode.Manual:
                            yield return new PropertyValue(value.Id, "OperationMode", PropertyValue.ModeId.Manual);
                            yield return new PropertyValue(value.Id, "ManualValue", manualBoolValue.Value.IsTurnedOn);
                            break;
                        default: throw new InvalidOperationException("Value mode not implemented!");
                    }
                    break;
                // TextValue and StringValue both send their raw string as 'Value'. A TextValue's
                // default text ID is not part of the property.
                case TextValue textValue:
                    yield return new PropertyValue(value.Id, "Value", textValue.Value);
                    break;
                case StringValue stringValue:
                    yield return new PropertyValue(value.Id, "Value", stringValue.Value);
                    break;
                case ManualStringSelectionValue manualStringListValue:
                    switch (manualStringListValue.Mode)
                    {
                        case ValueMode.Automatic:
                            yield return new PropertyValue(value.Id, "OperationMode", PropertyValue.ModeId.Normal);
                            break;
                        case ValueMode.Manual:
                            yield return new PropertyValue(value.Id, "OperationMode", PropertyValue.ModeId.Manual);
                            yield return new PropertyValue(value.Id, "ManualValue", manualStringListValue.ManualValue);
                            break;
                        default: throw new InvalidOperationException("Value mode not implemented!");
                    }
                    break;
                case StringSelectionValue stringSelectionValue:
                    yield return new PropertyValue(value.Id, "Value", stringSelectionValue.Value);
                    break;
                default: throw new NotSupportedException($"Method not implemented for value of type '{value.GetType().Name}'");
            }
        }

        /// <summary>
        /// Convert.ToUInt32 throws OverflowException for a negative start or end, so callers pass
        /// non-negative indices. For example, (0, 49) gives Begin 0 and End 49.
        /// </summary>
        public IBaseModel ToGetErrorLogsPayload(int start, int end)
        {
            return new ArrayRange
            {
                Id = GetNewModelId(),
                Begin = Convert.ToUInt32(start),
                End = Convert.ToUInt32(end)
            };
        }


        /// <summary>
        /// historySize reports the ErrorHistorySize field, which can differ from the number of
        /// entries returned. It is set even when the entry list is null or empty, in which case an
        /// empty list is returned. Convert.ToInt32 throws if the size does not fit an int.
        /// </summary>
        public IReadOnlyCollection<ErrorLogEntry> ToErrorLogs(IBaseModel errorLogsPayload, out int historySize)
        {
            ErrorHistory errorHistory = ModelApiDtoConverterUtils.EnsureTypeAndNotNull<ErrorHistory>(errorLogsPayload);
            historySize = Convert.ToInt32(errorHistory.ErrorHistorySize);

            if (errorHistory.ErrorHistoryEntries == null || errorHistory.ErrorHistoryEntries.Count == 0) { return new List<ErrorLogEntry>(0); }

            var entries = new List<ErrorLogEntry>(errorHistory.ErrorHistoryEntries.Count);
            foreach (ErrorHistoryEntry historyEntry in errorHistory.ErrorHistoryEntries)
            {
                // historyEntry.Error may be null. ConvertToBo then returns null and the
                // description is read with ?., so the entry is still added, just with a null
                // error.
                Error error = ConvertToBo(historyEntry.Error);
                ulong timeStamp = historyEntry.TimeStamp;
                // This is the time of the log event, converted with the same helper as the error's
                // own timestamp inside ConvertToBo.
                var eventTimestamp = DateTimeExtensions.DateTimeFromUtcSeconds(timeStamp);
                ErrorLogEventFlags eventFlags = ConvertToBo(historyEntry.ErrorEvent);
                ITextId eventText = TextIdTokenizer.Parse(historyEntry.Error?.ErrorDescription);

                entries.Add(new ErrorLogEntry(error, eventTimestamp, eventFlags, eventText));
            }

            return entries;
        }

        /// <summary>
        /// Maps the group explicitly, so a group with no DTO counterpart throws
        /// ArgumentOutOfRangeException instead of being sent. The single key is wrapped in a
        /// one-element ErrorKeyList, and both objects get fresh GUIDs.
        /// </summary>
        public IBaseModel ToAcknowledgeErrorPayload(ErrorEntryKey errorKey)
        {
            var errorKeyDto = new ErrorKey()
            {
                Id = GetNewModelId(),
                ErrorGroup = errorKey.Group switch
                {
                    ErrorGroup.Unknown => Generated.ErrorGroup.Unknown,
                    ErrorGroup.Boiler => Generated.ErrorGroup.Boiler,
                    ErrorGroup.Hydraulics => Generated.ErrorGroup.Hydraulics,
                    ErrorGroup.Modules => Generated.ErrorGroup.Modules,
                    _ => throw new ArgumentOutOfRangeException(nameof(errorKey), "Error group mapping not implemented!")
                },
                ErrorId = errorKey.Id,
                ErrorOrigin = errorKey.Path
            };

            return new ErrorKeyList
            {
                Id = GetNewModelId(),
                ErrorKeys = new List<ErrorKey> { errorKeyDto }
            };
        }
        #endregion

        #region helper methods

        /// <summary>
        /// Each call returns a new GUID string, so every DTO built with it gets a distinct Id,
        /// including nested objects such as the FileInfo inside a File.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string GetNewModelId()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Only Base64 content is decoded, and any other format throws NotSupportedException. Null
        /// content is treated as empty and decodes to an empty string. Invalid Base64 makes
        /// Convert.FromBase64String throw FormatException.
        /// </summary>
        private static string DecodeFileContent(File fileDto)
        {
            if (fileDto == null) { throw new ArgumentNullException(nameof(fileDto)); }

            FileContentFormat fileContentFormat = fileDto.FileContentFormat;
            var fileContent = fileDto.FileContent ?? String.Empty;
            switch (fileContentFormat)
            {
                case FileContentFormat.Base64:
                    byte[] bytes = Convert.FromBase64String(fileContent);
                    return Encoding.UTF8.GetString(bytes);
                default: throw new NotSupportedException($"Format {fileContentFormat} not supported/implemented!");
            }
        }

        /// <summary>
        /// Default is rejected with its own InvalidOperationException because it has no DTO code,
        /// so callers resolve it to a concrete language first. Any other unmapped language throws
        /// ModelApiDataException.
        /// </summary>
        private static LanguageTypeUI ConvertToDto(Common.Data.Language lang)
        {
            switch (lang)
            {
                case Common.Data.Language.German: return LanguageTypeUI.DE;
                case Common.Data.Language.English: return LanguageTypeUI.EN;
                case Common.Data.Language.French: return LanguageTypeUI.FR;
                case Common.Data.Language.Italian: return LanguageTypeUI.IT;
                case Common.Data.Language.Slovenian: return LanguageTypeUI.SL;
                case Common.Data.Language.Czech: return LanguageTypeUI.CS;
                case Common.Data.Language.Polish: return LanguageTypeUI.PL;
                case Common.Data.Language.Swedish: return LanguageTypeUI.SV;
                case Common.Data.Language.Spanish: return LanguageTypeUI.ES;
                case Common.Data.Language.Hungarian: return LanguageTypeUI.HU;
                case Common.Data.Language.Finnish: return LanguageTypeUI.FI;
                case Common.Data.Language.Danish: return LanguageTypeUI.DA;
                case Common.Data.Language.Dutch: return LanguageTypeUI.NL;
                case Common.Data.Language.Russian: return LanguageTypeUI.RU;
                case Common.Data.Language.Serbian: return LanguageTypeUI.SR;
                case Common.Data.Language.Croatian: return LanguageTypeUI.HR;
                case Common.Data.Language.Slovak: return LanguageTypeUI.SK;
                case Common.Data.Language.Default: throw new InvalidOperationException($"Cannot use 'Default' as parameter here!");
                default: throw new ModelApiDataException($"Language enum conversion not implemented for {lang}!");
            }
        }

        /// <summary>
        /// Start and end are converted independently, each with its own GUID, and the frame itself
        /// gets a third.
        /// </summary>
        private static Generated.V2.TimeFrame ConvertToDto(TimeFrame timeFrame)
        {
            Generated.V2.PointOfTime timeFrameStart = ConvertToDto(timeFrame.StartDay, timeFrame.StartTotalMinutes);
            Generated.V2.PointOfTime timeFrameEnd = ConvertToDto(timeFrame.EndDay, timeFrame.EndTotalMinutes);
            return new Generated.V2.TimeFrame
            {
                Id = GetNewModelId(),
                StartTime = timeFrameStart,
                StopTime = timeFrameEnd
            };
        }

        /// <summary>
        /// Splits minutes since midnight into hour and minute: 90 gives Hour 1 and Min 30, and 1439
        /// gives Hour 23 and Min 59. The switch lists all seven DayOfWeek members, so its throwing
        /// arm is reached only by integers cast to DayOfWeek outside the enum.
        /// </summary>
        private static Generated.V2.PointOfTime ConvertToDto(System.DayOfWeek weekDay, int totalMinutes)
        {
            return new Generated.V2.PointOfTime()
            {
                Id = GetNewModelId(),
                Hour = totalMinutes / 60,
                Min = totalMinutes % 60,
                WDay = weekDay switch
                {
                    System.DayOfWeek.Friday => Generated.Weekdays.Friday,
                    System.DayOfWeek.Monday => Generated.Weekdays.Monday,
                    System.DayOfWeek.Saturday => Generated.Weekdays.Saturday,
                    System.DayOfWeek.Sunday => Generated.Weekdays.Sunday,
                    System.DayOfWeek.Thursday => Generated.Weekdays.Thursday,
                    System.DayOfWeek.Tuesday => Generated.Weekdays.Tuesday,
                    System.DayOfWeek.Wednesday => Generated.Weekdays.Wednesday,
                    _ => throw new ArgumentOutOfRangeException(nameof(weekDay))
                }
            };
        }

        /// <summary>
        /// The expiry date is optional. Blank or unparsable strings leave CredentialsExpiryDate
        /// null instead of failing, and DateTime.TryParse uses the current culture, so the accepted
        /// formats depend on it. The license role is passed as the first and third constructor
        /// argument, with Permission.Customer between them.
        /// </summary>
        private static User ConvertToBo(LicenseFileData interpretedLicenseFile)
        {
            Permission permission = ConvertToBo(interpretedLicenseFile.LicenseRole);
            DateTime? expiryDateTime = new DateTime?();
            var expiryDateString = interpretedLicenseFile.ExpiryDate;
            if (!String.IsNullOrWhiteSpace(expiryDateString))
            {
                if (DateTime.TryParse(expiryDateString, out var expiryDate))
                {
                    expiryDateTime = expiryDate;
                }
            }

            var user = new User(permission, Permission.Customer, permission)
            {
                FullName = interpretedLicenseFile.UserFullName,
                Company = interpretedLicenseFile.UserCompany,
                Occupation = interpretedLicenseFile.UserOccupation,
                UserId = interpretedLicenseFile.UserId,
                CredentialsExpiryDate = expiryDateTime
            };
            return user;
        }

        /// <summary>
        /// Returns null for a null DTO, so ToErrorLogs can pass an optional error straight through.
        /// Unknown groups and severities are logged and replaced by Unknown and Error rather than
        /// thrown, so one odd entry does not abort the whole log conversion. The DTO severity Fault
        /// becomes the business severity Error.
        /// </summary>
        private static Error ConvertToBo(Generated.Error errorDto)
        {
            if (errorDto == null) { return null; }

            ErrorGroup errorGroup;
            switch (errorDto.ErrorKey.ErrorGroup)
            {
                case Generated.ErrorGroup.Unknown: errorGroup = ErrorGroup.Unknown; break;
                case Generated.ErrorGroup.Boiler: errorGroup = ErrorGroup.Boiler; break;
                case Generated.ErrorGroup.Hydraulics: errorGroup = ErrorGroup.Hydraulics; break;
                case Generated.ErrorGroup.Modules: errorGroup = ErrorGroup.Modules; break;
                default:
                    Logging.Logger.Default().Error($"[{nameof(ModelApiDtoConverter)}.{nameof(ConvertToBo)}] Enum mapping for error group '{errorDto.ErrorKey.ErrorGroup}' not implemented!");
                    errorGroup = ErrorGroup.Unknown;
                    break;
            }

            ErrorEntryKey errorKeyBo = new ErrorEntryKey
            {
                Id = errorDto.ErrorKey.ErrorId,
                Group = errorGroup,
                Path = errorDto.ErrorKey.ErrorOrigin
            };

            Common.Api.Requests.Errors.Severity severity;
            switch (errorDto.ErrorSeverity)
            {
                case ErrorSeverity.Warning: severity = Common.Api.Requests.Errors.Severity.Warning; break;
                case ErrorSeverity.Fault: severity = Common.Api.Requests.Errors.Severity.Error; break;
                case ErrorSeverity.Alarm: severity = Common.Api.Requests.Errors.Severity.Alarm; break;
                default:
                    Logging.Logger.Default().Error($"[{nameof(ModelApiDtoConverter)}.{nameof(ConvertToBo)}] Enum mapping for error severity '{errorDto.ErrorSeverity}' not implemented!");
                    severity = Common.Api.Requests.Errors.Severity.Error;
                    break;
            }

            // This is the error's own timestamp, separate from the history entry timestamp that
            // ToErrorLogs reads.
            ulong timeStamp = errorDto.TimeStamp;
            var timestampDate = DateTimeExtensions.DateTimeFromUtcSeconds(timeStamp);

            return new Error(errorKeyBo, severity, timestampDate, errorDto.IsSolved, errorDto.IsAcknowledged);
        }

        /// <summary>
        /// Gone counts as Solved and Occurred as Created. Any other event yields None rather than
        /// an error.
        /// </summary>
        private static ErrorLogEventFlags ConvertToBo(ErrorEvent errorEvent)
        {
            switch (errorEvent)
            {
                case ErrorEvent.Acknowledged: return ErrorLogEventFlags.Acknowledged;
                case ErrorEvent.Gone: return ErrorLogEventFlags.Solved;
                case ErrorEvent.Occurred: return ErrorLogEventFlags.Created;
                default: return ErrorLogEventFlags.None;
            }
        }
        #endregion

        #region headers for the file update

        /// <summary>
        /// Sends the license text as a File DTO. The plain string is UTF-8 encoded and then Base64
        /// encoded, and FileSize is the UTF-8 byte count before Base64. The defaults are the name
        /// 'license', the suffix '.lic' and empty paths. The direct cast throws
        /// InvalidCastException for credentials that are not LicenseCredentialsBase.
        /// </summary>
        IBaseModel BuildLicenseFilePayload(LoginCredentials credentials)
        {
            string base64Encoded = ((LicenseCredentialsBase)credentials).LicenseFileContent.ToPlainString();
            byte[] byteContent = System.Text.Encoding.UTF8.GetBytes(base64Encoded);
            var content = Convert.ToBase64String(byteContent);
            var filename = "license";
            var absolutePath = String.Empty;
            var relativePath = String.Empty;
            var fileEnding = ".lic";
            var fileSize = Convert.ToUInt32(byteContent.Length);

            // Only file-based credentials carry a path. If Path throws partway through,
            // absolutePath may already hold the new path while the name and suffix keep their
            // defaults, and the failure is only logged.
            if (credentials is LicenseFileCredentials licenseFileCredentials)
            {
                try
                {
                    absolutePath = licenseFileCredentials.LicenseFilePath;
                    filename = Path.GetFileNameWithoutExtension(absolutePath);
                    fileEnding = Path.GetExtension(absolutePath);
                }
                catch (Exception ex)
                {
                    Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(ToChangeUserRequestPayload)}] Failed to extract license file info.", ex);
                }
            }

            // FileInfo gets its own GUID. RelativeFilePath stays empty on every path through this
            // method.
            return new Generated.File
            {
                Id = GetNewModelId(),
                FileContent = content,
                FileContentFormat = FileContentFormat.Base64,
                FileInfo = new FileInfo()
                {
                    Id = GetNewModelId(),
                    AbsoluteFilePath = absolutePath,
                    FileName = filename,
                    RelativeFilePath = relativePath,
                    FileSuffix = fileEnding,
                    FileSize = fileSize
                }
            };
        }

        #endregion

        #region header for changing the user role without re-authentication

        /// <summary>
        /// Maps the license role onto permissions one to one. Any other role throws
        /// ModelApiDataException, which makes ToUser fail for such a license.
        /// </summary>
        private static Permission ConvertToBo(UserRole userRole)
        {
            switch (userRole)
            {
                case UserRole.Customer: return Permission.Customer;
                case UserRole.Expert: return Permission.Expert;
                case UserRole.Service: return Permission.Service;
                case UserRole.Developer: return Permission.Developer;
                default: throw new ModelApiDataException($"User role enum conversion not implemented for {userRole}!");
            }
        }

        /// <summary>
        /// Inverse of the mapping above, used for role change requests. Permissions such as
        /// Everyone, None or Nobody have no role and throw.
        /// </summary>
        private static UserRole ConvertToDto(Permission permission)
        {
            switch (permission)
            {
                case Permission.Customer: return UserRole.Customer;
                case Permission.Expert: return UserRole.Expert;
                case Permission.Service: return UserRole.Service;
                case Permission.Developer: return UserRole.Developer;
                default: throw new ModelApiDataException($"User role enum conversion not implemented for {permission}!");
            }
        }

        /// <summary>
        /// The type is checked again before the cast, so a mismatched call ends in a clear
        /// InvalidOperationException rather than an InvalidCastException.
        /// </summary>
        private static IBaseModel BuildChangeUserRolePayload(LoginCredentials credentials)
        {
            if (credentials.Type != LoginCredentials.CredentialsType.ChangePermissionAlreadyLoggedIn)
            {
                throw new InvalidOperationException($"Cannot call this method with credentials of type '{credentials.Type}'!");
            }

            // The requested permission is mapped to a role, so a permission without a role throws
            // here and no payload is built.
            UserRole userRole = ConvertToDto(((ChangePermissionAlreadyLoggedInCredentials)credentials).RequestedPermission);

            return new UserRoleDto()
            {
                Id = GetNewModelId(),
                UserRole = userRole
            };
        }

        #endregion


        #region UI Structure and value updates

        /// <summary>
        /// Passes version 0.2.5 and the schema resource name to the base parser, then registers the
        /// project's float and Int32 JSON converters on the inherited SerializerSettings.
        /// </summary>
        public ModelApiDtoConverter()
            : base(new(VERSION_MAJOR, VERSION_MINOR, VERSION_BUILD), UI_TEMPLATE_SCHEMA_RESOURCE)
        {
            SerializerSettings.Converters.Add(Utils.Json.JsonFloatConverter.Instance());
            SerializerSettings.Converters.Add(Utils.Json.JsonInt32Converter.Instance());
        }

        /// <summary>
        /// Order matters: facility values are parsed before components, because descriptor
        /// building, captions and the facility ID all look values up by ID in that dictionary. The
        /// hardware section is optional. The method throws for a null input, a template that cannot
        /// be deserialized, a failed system component or an empty component list, while smaller
        /// problems are only counted.
        /// </summary>
        public override UiStructure ParseUiStructureJson(JObject uiStructure, DateTime valuesTimestamp)
        {
            if (uiStructure == null) { throw new ArgumentException("Provided UI template was null or empty!"); }


            Twin_Visu twin;
            try
            {
                // Deserialization errors are wrapped in TemplateParserException. The null-result
                // TemplateParserException is rethrown as it is, so it is not wrapped twice.
                twin = uiStructure.ToObject<Twin_Visu>();
                if (twin == null) { throw new TemplateParserException("Failed to deserialize UI template to 'Twin'. Result was null."); }
            }
            catch (TemplateParserException) { throw; }
            catch (Exception ex) { throw new TemplateParserException("Failed to deserialize UI template to 'Twin'.", ex); }

            //Note: OK this is weird, but for the moment we need to know the facility ID! Processing the service component should change this.
            IReadOnlyDictionary<string, IValue> facilityValues = ParseInitialValues(twin.FacilityValues, valuesTimestamp, out var initialValuesSummary);
            // Copied to a list because the dictionary itself goes on to component parsing. The
            // list later forms the first part of the returned values.
            List<IValue> facilityAllValues = facilityValues.Values.ToList();

            // facilityId comes out of the System component. It stays null when the configuration
            // has none.
            IReadOnlyList<Component> components = ParseComponents(twin.FacilityConfiguration, facilityValues, out var facilityId, out var facilityConfigurationSummary);


            IReadOnlyList<Component> hardwareComponents = null;
            IReadOnlyList<IValue> hardwareValues = null;
            var hardwareInitialValuesSummary = null as string;
            var hardwareFacilityConfigurationSummary = null as string;

            // Both parts are required because hardware components resolve their initial values
            // only against hardware values, not facility values.
            if (twin.FacilityHardwareConfiguration != null && twin.FacilityHardwareValues != null)
            {
                IReadOnlyDictionary<string, IValue> hardwareInitialValuesDict = ParseInitialValues(twin.FacilityHardwareValues, valuesTimestamp, out hardwareInitialValuesSummary);
                hardwareValues = hardwareInitialValuesDict.Values.ToList();
                hardwareComponents = ParseHardwareComponents(twin.FacilityHardwareConfiguration, hardwareInitialValuesDict, out hardwareFacilityConfigurationSummary);
            }

            // An empty facility component list is fatal, whereas an absent or empty hardware
            // section is not.
            if (components == null || components.Count == 0)
            {
                var exceptionMessage = "Parsing the UI templated failed! Result was null or empty.";
                Logger.Fatal($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseUiStructureJson)}] {exceptionMessage}");
                throw new TemplateParserException(exceptionMessage);
            }

            // The summaries come from the out parameters of the parse calls. Without hardware, the
            // two hardware summaries are null, StringBuilder.Append(null) adds nothing, and only
            // their headings appear.
            var summaryBuilder = new StringBuilder();
            summaryBuilder.AppendLine();
            summaryBuilder.AppendLine("---------------------------------------------------------");

            summaryBuilder.AppendLine("FacilityValues:").Append(initialValuesSummary);
            summaryBuilder.AppendLine("FacilityConfiguration:").Append(facilityConfigurationSummary);
            summaryBuilder.AppendLine("FacilityHardwareValues:").Append(hardwareInitialValuesSummary);
            summaryBuilder.AppendLine("FacilityHardwareConfiguration:").Append(hardwareFacilityConfigurationSummary);

            summaryBuilder.AppendLine("---------------------------------------------------------");
            Logger.Debug($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseUiStructureJson)}] UI template parser summary:{summaryBuilder}");

            // Absent hardware becomes empty collections, so UiStructure never receives null for
            // these two arguments.
            hardwareComponents ??= Array.Empty<Component>();
            hardwareValues ??= Array.Empty<IValue>();

            // The combined value list holds the facility values followed by the hardware values.
            // Concat does not merge IDs that occur in both sets.
            return new UiStructure(facilityId,
                                   components,
                                   hardwareComponents,
                                   facilityAllValues
                                       .Concat(hardwareValues)
                                       .ToList());
        }

        /// <summary>
        /// This iterator parses changes lazily as the caller enumerates, and a null list yields
        /// nothing. The SimpleBaseModelJsonDto check sits outside the try, so anything it throws
        /// ends the enumeration; parse failures inside the try are logged and only that change is
        /// skipped. Ignored or unsupported types come back null and are dropped, and each value
        /// gets its change's timestamp.
        /// </summary>
        public IEnumerable<IValue> ParseValueUpdates(IEnumerable<ModelChangesMessage.ModelChange> modelChanges)
        {
            if (modelChanges == null)
            {
                yield break;
            }

            foreach (ModelChangesMessage.ModelChange modelChange in modelChanges)
            {
                var initialJson = (ModelApiDtoConverterUtils.EnsureTypeAndNotNull<SimpleBaseModelJsonDto>(modelChange.Model)).Json;

                IValue valueUpdate;

                try
                {
                    var valueItem = initialJson.ToObject<ValueItem>();
                    if (valueItem == null)
                    {
                        Logger.Warn($"[ModelApiDtoConverter.ParseValueUpdates] DTO was null. JSON:\n{initialJson.ToString(Formatting.Indented)}");
                        continue;
                    }

                    valueUpdate = ParseUiValueItem(valueItem, modelChange.Timestamp);
                }
                catch (Exception ex)
                {
                    valueUpdate = null;
                    Logger.Error($"[ModelApiDtoConverter.ParseValueUpdates] Failed to parse value update.", ex);
                }

                if (valueUpdate != null)
                {
                    yield return valueUpdate;
                }
            }
        }
        #region private methods

        /// <summary>
        /// Parses all value items with one shared timestamp and keys the results by value ID. The
        /// first value with a given ID wins; later duplicates are logged and counted but dropped.
        /// parsedValuesCounter includes duplicates and excludes types that return null. For
        /// example, 10 items with 1 ignored, 1 missing a mandatory field and 1 duplicate give 8/10
        /// in the summary.
        /// </summary>
        private IReadOnlyDictionary<string, IValue> ParseInitialValues(FacilityValues facilityValues, DateTime valueTimestamp, out string summary)
        {
            var values = new Dictionary<string, IValue>();
            // The item count is an upper bound on the capacity, since skipped and duplicate items
            // are never added.
            values.EnsureCapacity(facilityValues.Values.Count);

            var parsedValuesCounter = 0;
            var mandatoryValueViolationCounter = 0;
            var parserExceptionCounter = 0;
            var otherExceptionCounter = 0;
            var duplicateValueIdCounter = 0;

            foreach (ValueItem facilityValue in facilityValues.Values)
            {
                try
                {
                    IValue value = ParseUiValueItem(facilityValue, valueTimestamp);
                    if (value == null) { continue; }

                    parsedValuesCounter++;

                    // ContainsKey guards the Add, because Dictionary.Add would throw
                    // ArgumentException on a duplicate and be counted as an other exception.
                    if (values.ContainsKey(value.Id))
                    {
                        Logger.Fatal($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseInitialValues)}] Found duplicate value ID: {value.Id}");
                        duplicateValueIdCounter++;
                    }
                    else
                    {
                        values.Add(value.Id, value);
                    }
                }
                catch (MandatoryValueException mvEx)
                {
                    // Each failure kind has its own counter, and the item's JSON is logged with
                    // it, so the failing entry can be located from the log.
                    mandatoryValueViolationCounter++;
                    Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseInitialValues)}] Mandatory value missing: {mvEx.Message} \nJSON: {facilityValue.ToIndentedJson()}", mvEx);
                }
                catch (TemplateParserException templ)
                {
                    parserExceptionCounter++;
                    Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseInitialValues)}] Failed to parse value: {templ.Message} \nJSON: {facilityValue.ToIndentedJson()}", templ);
                }
                catch (Exception ex)
                {
                    otherExceptionCounter++;
                    Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseInitialValues)}] An exception occurred during parsing: {ex.Message}\nJSON: {facilityValue.ToIndentedJson()}", ex);
                }
            }

            summary = GetParseInitialValuesSummary(facilityValues.Values.Count,
                                                   parsedValuesCounter,
                                                   mandatoryValueViolationCounter,
                                                   duplicateValueIdCounter,
                                                   parserExceptionCounter,
                                                   otherExceptionCounter);

            return values;
        }

        /// <summary>
        /// Ignored types are filtered before the switch, so they never reach the unknown-type
        /// exception. Known but unsupported types also return null, and callers skip them. An
        /// unlisted type throws TemplateParserException, which ParseInitialValues counts as a
        /// parser exception and ParseValueUpdates logs.
        /// </summary>
        private static IValue ParseUiValueItem(ValueItem facilityValue, DateTime timestamp)
        {
            if (ModelApiDtoConverterDefs.IsIgnoredValueType(facilityValue.Type))
            {
                return null;
            }

            return facilityValue.Type switch
            {
                "NumberValue" => BuildFloatValue(facilityValue, timestamp),
                "TextValue" => BuildTextValue(facilityValue, timestamp),
                "StringValue" => BuildStringValue(facilityValue, timestamp),
                "StringListValue" => BuildStringListValue(facilityValue, timestamp),
                "ManualStringListValue" => BuildManualStringListValue(facilityValue, timestamp),
                "BooleanValue" => BuildBoolValue(facilityValue, timestamp),
                "TimeScheduleValue" => BuildTimeScheduleValue(facilityValue, timestamp),
                "ManualBoolValue" => BuildManualBoolValue(facilityValue, timestamp),
                "ManualNumberParameter" => BuildManualNumberValue(facilityValue, timestamp),
                "TimestampValue" => BuildDateTimeValue(facilityValue, timestamp),
                "LimitedNumberValue" => BuildLimitedFloatValue(facilityValue, timestamp),

                "IpV4AddressValue" => null,
                "DirectionalManualNumberParameter" => null,
                "PointArrayValue" => null,
                "PointOfTimeValue" => null,

                //Hint: This is the most likely type to be relevant soon:
                "RelationValue" => null,
                "RelationArrayValue" => null,

                _ => throw new TemplateParserException($"Facility value type '{facilityValue.Type}' not known/implemented!")
            };
        }

        /// <summary>
        /// Within this class, only this facility pass processes the System component and so can
        /// produce a facility ID. The hardware pass below discards the out value.
        /// </summary>
        private IReadOnlyList<Component> ParseComponents(FacilityConfiguration facilityConfiguration, IReadOnlyDictionary<string, IValue> initialValues, out string facilityId, out string summary)
        {
            return ParseComponentsInternal(facilityConfiguration, initialValues, true, out facilityId, out summary);
        }

        private IReadOnlyList<Component> ParseHardwareComponents(FacilityConfiguration hardwareFacilityConfiguration,
                                                                 IReadOnlyDictionary<string, IValue> initialValues,
                                                                 out string summary)
        {
            return ParseComponentsInternal(hardwareFacilityConfiguration, initialValues, false, out _, out summary);
        }

        /// <summary>
        /// Builds one Component per configured component, in template order. For each one,
        /// descriptors are built, the System component is processed, descriptors are indexed by ID
        /// for menu lookup, and only then does BuildComponent rename them. The System and caption
        /// lookups match unprefixed names, so this order has to be kept. A failed System component
        /// throws.
        /// </summary>
        private IReadOnlyList<Component> ParseComponentsInternal(FacilityConfiguration facilityConfiguration,
                                                                 IReadOnlyDictionary<string, IValue> initialValues,
                                                                 bool doProcessSystemComponent,
                                                                 out string facilityId,
                                                                 out string summary)
        {
            var duplicateValueIdCounter = 0;
            var componentExceptionCounter = 0;
            var componentTemplateParserExceptionCounter = 0;
            var componentOtherExceptionCounter = 0;
            var componentValueMetadataCounter = 0;
            var parsedValueMetadataCounter = 0;
            var missingInitialValueIds = new List<string>();

            var parsedComponents = new List<Component>(facilityConfiguration.Components.Count);

            // Reset before the loop, so the hardware pass and templates without a System component
            // hand back null.
            facilityId = null;
            foreach (Generated.Component parsedComponent in facilityConfiguration.Components)
            {
                // This lookup from descriptor ID to descriptor is built per component and serves
                // only the value references in this component's menus. A menu therefore cannot
                // pull in a value from another component.
                var availableValues = new Dictionary<string, IValueDescriptor>(parsedComponent.ValuesMetadata.Count);

                IReadOnlyList<IValueDescriptor> componentValues = BuildValueDescriptors(parsedComponent,
                                                                                        initialValues,
                                                                                        out var additionalMandatoryExceptionCounter,
                                                                                        out var additionalTemplateParserExceptionCounter,
                                                                                        out var additionalOtherExceptionCounter,
                                                                                        out var additionalMissingInitialValueIds);

                // Counts the raw metadata entries, including ignored types and failed ones, so the
                // summary shows parsed versus total.
                componentValueMetadataCounter += parsedComponent.ValuesMetadata.Count;
                componentExceptionCounter += additionalMandatoryExceptionCounter;
                componentTemplateParserExceptionCounter += additionalTemplateParserExceptionCounter;
                componentOtherExceptionCounter += additionalOtherExceptionCounter;

                // Enumerable.Concat() --> Does not matter here probably if we use it or not, because we should not have any duplicates.
                missingInitialValueIds.AddRange(additionalMissingInitialValueIds);

                // With several System components, each one is processed and the last facility ID
                // wins. Any of them failing throws.
                if (doProcessSystemComponent && MapComponentType(parsedComponent, ref componentOtherExceptionCounter) == ComponentType.SystemInfo)
                {
                    if (!TryProcessSystemComponent(parsedComponent,
                                                   componentValues,
                                                   initialValues,
                                                   out facilityId))
                    {
                        var exceptionMessage = "[ModelApiDtoConverter.ParseUiStructureJson] Failed to process the system component.";

                        Logger.Fatal(exceptionMessage);
                        throw new TemplateParserException(exceptionMessage);
                    }
                }

                foreach (IValueDescriptor paramDescriptor in componentValues)
                {
                    if (paramDescriptor == null)
                    {
                        continue;
                    }

                    parsedValueMetadataCounter++;

                    // For a duplicate ID, the first descriptor is kept for menu lookup. The
                    // duplicate still stays in componentValues, which BuildComponent receives.
                    if (!availableValues.TryAdd(paramDescriptor.Id, paramDescriptor))
                    {
                        duplicateValueIdCounter++;
                        Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseComponents)}] Failed to add value '{paramDescriptor.Id}' to dictionary. Duplicate ID detected.");
                    }
                }

                // BuildComponent prefixes every descriptor name with the component type and index,
                // so any name-based lookup on componentValues must happen above this call.
                Component component = BuildComponent(parsedComponent,
                                                     componentValues,
                                                     initialValues,
                                                     ref componentExceptionCounter,
                                                     ref componentTemplateParserExceptionCounter,
                                                     ref componentOtherExceptionCounter);

                // Only top-level submenus are read here, and BuildTreeNode recurses into nested
                // ones. Menus of an unsupported type come back null and are left out.
                if (parsedComponent.ComponentMenu != null)
                {
                    IEnumerable<Submenu> submenus = GrabSubmenus(parsedComponent.ComponentMenu.AdditionalProperties, MENU_SUB_MENU, false, nameof(ParseComponentsInternal));
                    foreach (Submenu submenu in submenus ?? Enumerable.Empty<Submenu>())
                    {
                        TreeNode<IValueDescriptor> menu = BuildTreeNode(submenu, availableValues);
                        if (menu != null)
                        {
                            component.Values.AddChild(menu);
                        }
                    }
                }

                // Trims the value tree's storage once all menus are attached. Nothing more is
                // added to it in this method.
                component.Values.TrimExcess();

                parsedComponents.Add(component);
            }


            // componentExceptionCounter carries the mandatory-value violations from the
            // descriptors plus any missing component captions counted in BuildComponent.
            summary = GetParseComponentsSummary(facilityConfiguration.Components.Count,
                                                parsedComponents.Count,
                                                componentExceptionCounter,
                                                componentValueMetadataCounter,
                                                parsedValueMetadataCounter,
                                                duplicateValueIdCounter,
                                                componentTemplateParserExceptionCounter,
                                                componentOtherExceptionCounter,
                                                missingInitialValueIds);

            return parsedComponents;
        }

        /// <summary>
        /// Creates the component from its ID, type and index, plus the status and caption
        /// descriptors found by their fixed names. A missing caption counts as a mandatory
        /// violation except for the System component. A missing status descriptor is passed on as
        /// null without being counted. The component itself is a grouping descriptor named after
        /// its type and index.
        /// </summary>
        private Component BuildComponent(Generated.Component parsedComponent,
                                         IReadOnlyList<IValueDescriptor> availableValues,
                                         IReadOnlyDictionary<string, IValue> initialValues,
                                         ref int mandatoryExceptionCounter,
                                         ref int templateParserExceptionCounter,
                                         ref int otherExceptionCounter)
        {
            // In the facility pass this is the second MapComponentType call for the same
            // component. The first call, in ParseComponentsInternal, only decides whether to
            // process the System component.
            ComponentType type = MapComponentType(parsedComponent, ref otherExceptionCounter);
            var productId = parsedComponent.Type;

            // FirstOrDefault takes the first descriptor with that name, so with duplicate names
            // the earliest metadata entry provides the caption.
            IValueDescriptor captionValueDescriptor = availableValues.FirstOrDefault(x => x.Name == COMPONENT_CAPTION_VALUE_NAME);
            if (captionValueDescriptor == null && type != ComponentType.SystemInfo)
            {
                //Note: In almost all cases we need this name, otherwise no caption can be shown to the user.
                // Some components like the System component don't have x.
                Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildComponent)}] Mandatory 'componentName' not found!");
                mandatoryExceptionCounter++;
            }

            IValueDescriptor statusValueDescriptor = availableValues.FirstOrDefault(x => x.Name == COMPONENT_STATUS_VALUE_NAME);

            var component = new Component(parsedComponent._Id, type, parsedComponent.ComponentIndex, statusValueDescriptor, captionValueDescriptor);
            IValueDescriptorWritable writableComponent = component;
            writableComponent.Name = $"{productId}.{parsedComponent.ComponentIndex}"; // Something like: "Boiler.0", "HeatingCircuit.15", etc.
            // The component node is itself a descriptor: a grouping entry readable by everyone,
            // writable by no one and not overridable.
            writableComponent.ValueCategory = ValueCategory.GroupingEntry;
            writableComponent.ReadPermission = Permission.Everyone;
            writableComponent.WritePermission = Permission.None;
            writableComponent.IsOverridable = false;

            // Make the caption value a text value ID?!
            if (captionValueDescriptor is TextValueDescriptor textValueDescriptor)
            {
                ITextId matchingDescriptorTextId = textValueDescriptor.DefaultTextId;
                // Only a TextValue initial value is considered. If the ID has no initial value, or
                // the value is of another type, the descriptor's default text ID is used unchanged
                // and may be null.
                if (initialValues.TryGetValue(textValueDescriptor.Id, out IValue initialValue) && initialValue is TextValue initialTextValue)
                {
                    /* Abstractly it's safer to check if there is a concrete value set and update the name of this component if so. We currently don't know
                     * why the caption value might be different at the moment, but it's safer to have the overridden value here.
                     */
                    if (initialTextValue.DefaultTextId != null && !Equals(matchingDescriptorTextId, initialTextValue.DefaultTextId))
                    {
                        matchingDescriptorTextId = initialTextValue.DefaultTextId;
                    }

                    /* In case the text ID is not available at this point use the value string as 'no-translation' text. This bug has been seen with the
                     * EMV test component.
                     */
                    if (matchingDescriptorTextId == null && !string.IsNullOrWhiteSpace(initialTextValue.Value))
                    {
                        matchingDescriptorTextId = new ConstantTextId(initialTextValue.Value, true, true);
                    }
                }

                writableComponent.CaptionTextId = matchingDescriptorTextId;
            }

            // Runs last so the caption and status lookups above still saw the raw names.
            // Afterwards 'actualState' of component 'Boiler' with index 0 reads
            // 'Boiler.0.actualState'.
            UpdateValueDescriptorNames(availableValues, parsedComponent.Type, parsedComponent.ComponentIndex);

            return component;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, because string arms in a C# switch use ordinal
        /// equality, so 'boiler' would not match 'Boiler'. A null Type also falls to the throwing
        /// arm. The ref counter lets the caller's tally grow by one for each call that meets an
        /// unmapped type.
        /// </summary>
        private ComponentType MapComponentType(Generated.Component parsedComponent, ref int otherExceptionCounter)
        {
            ComponentType type;
            try
            {
                // An unknown type string is not fatal. It is logged, counted and mapped to
                // Undefined. "EmvTest" maps to Undefined deliberately, without an error.
                type = parsedComponent.Type switch
                {
                    "System" => ComponentType.SystemInfo,

                    "HeatingCircuit" => ComponentType.HeatingCircuit,
                    "Boiler" => ComponentType.Boiler,
                    "SecondaryBoiler" => ComponentType.SecondaryBoiler,
                    "DHW" => ComponentType.HotWaterTank,
                    "BufferTank" => ComponentType.Buffer,

                    "Solar" => ComponentType.Solar,
                    "SolarCircuit" => ComponentType.SolarCircuit,

                    "Cascade" => ComponentType.Cascade,
                    "DifferenceControl" => ComponentType.DifferentialRegulator,

                    "CirculationPump" => ComponentType.CirculationPump,
                    "FeedSystem" => ComponentType.FeedSystem,
                    "NetworkPump" => ComponentType.ElectricHydraulicPump,

                    "AnalogModule" => ComponentType.AnalogModule,
                    "CoreModule" => ComponentType.CoreModule,
                    "DigitalModule" => ComponentType.DigitalModule,
                    "HeatingCircuitModule" => ComponentType.HeatingCircuitModule,
                    "HydraulicModule" => ComponentType.HydraulicModule,
                    "PelletModule" => ComponentType.PelletModule,
                    "ReturnFlowMixingValveModule" => ComponentType.ReturnFlowMixingValveModule,

                    "RoomControlModule" => ComponentType.RoomControlModule,
                    "ThermostatController" => ComponentType.ThermostatController,
                    "EmvTest" => ComponentType.Undefined,
                    _ => throw new ArgumentOutOfRangeException(nameof(parsedComponent), "Component type mapping for '" + parsedComponent.Type + "' is not implemented.")
                };
            }
            catch (ArgumentOutOfRangeException ex)
            {
                Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildComponent)}] {ex.Message}", ex);
                otherExceptionCounter++;
                type = ComponentType.Undefined;
            }

            return type;
        }

        private IReadOnlyDictionary<string, IValue> GrabComponentConfigurationValues(IReadOnlyCollection<Configuration> parsedConfigurationValues, ref int mandatoryValueExceptionCounter, ref int templateParserExceptionCounter, ref int otherExceptionCounter)
        {
            if (parsedConfigurationValues == null)
            {
                Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(GrabComponentConfigurationValues)}] Parsed configuration was null.");
                return new Dictionary<string, IValue>(0);
            }
            
            var values = new Dictionary<string, IValue>(parsedConfigurationValues.Count);

            foreach (Configuration config in parsedConfigurationValues)
            {
            }

            values.TrimExcess();
            return values;
        }

        /// <summary>
        /// Renames descriptors in place through IValueDescriptorWritable, so a descriptor without
        /// that interface makes the cast throw InvalidCastException. Blank names are left alone,
        /// and a blank type or negative index skips renaming entirely. Type 'HeatingCircuit', index
        /// 15 and name 'flowTemp' give 'HeatingCircuit.15.flowTemp'.
        /// </summary>
        private static void UpdateValueDescriptorNames(IEnumerable<IValueDescriptor> componentValues,
                                                       string componentType,
                                                       int componentIndex)
        {
            if (String.IsNullOrWhiteSpace(componentType) || componentIndex < 0)
            {
                return;
            }

            var namePrefix = $"{componentType}.{componentIndex}.";

            foreach (IValueDescriptor valueDescriptor in componentValues)
            {
                string valueName = valueDescriptor.Name;
                if (!String.IsNullOrWhiteSpace(valueName))
                {
                    var newName = namePrefix + valueName;
                    ((IValueDescriptorWritable)valueDescriptor).Name = newName;
                }
            }
        }

        /// <summary>
        /// Builds one descriptor per metadata entry and returns them in metadata order, leaving out
        /// entries that are ignored, unsupported or failed. Failures are caught per entry, so one
        /// bad entry does not stop the component. A value ID without an initial value is logged and
        /// recorded but is not fatal: the builder runs with a null initial value and relies on
        /// metadata alone.
        /// </summary>
        private IReadOnlyList<IValueDescriptor> BuildValueDescriptors(
            Generated.Component parsedComponent,
            IReadOnlyDictionary<string, IValue> initialValues,
            out int mandatoryValueExceptionCounter,
            out int templateParserExceptionCounter,
            out int otherExceptionCounter,
            out IList<string> missingInitialValueIds)
        {
            /* Notes:
             * - The name of the properties seems to be not unique (--> there might be duplicates!).
             * - We should fetch/use the ID if possible, since it's supposed to be unique.
             * - --> All value items are also available in the value property dictionary (ID --> Value)
             * - The initial values are possibly already parsed as value items and could be read from there...
             */

            mandatoryValueExceptionCounter = 0;
            templateParserExceptionCounter = 0;
            otherExceptionCounter = 0;

            missingInitialValueIds = new List<string>();

            var componentValues = new List<IValueDescriptor>();
            ICollection<ValueMetadata> parsedComponentValuesMetadata = parsedComponent.ValuesMetadata;
            var componentIndex = parsedComponent.ComponentIndex;
            foreach (ValueMetadata componentValueMetadata in parsedComponentValuesMetadata)
            {
                IValueDescriptor valueDescriptor = null;
                try
                {
                    // continue inside the try ends the iteration directly, so ignored types also
                    // skip the null-descriptor error log below.
                    if (ModelApiDtoConverterDefs.IsIgnoredValueType(componentValueMetadata.Type))
                    {
                        continue;
                    }

                    // The value ID comes from the metadata's additional properties. It links the
                    // descriptor to its parsed initial value and becomes the descriptor's ID.
                    var valueId = AbstractTemplateParser.GrabStringValue(componentValueMetadata.AdditionalProperties, VALUE_ID, true, nameof(BuildValueDescriptors));
                    if (String.IsNullOrWhiteSpace(valueId))
                    {
                        throw new MandatoryValueException($"Mandatory field '{VALUE_ID}' was null or empty!");
                    }

                    // The missing ID is only recorded. The descriptor is still built below, and
                    // the IDs are listed in the component summary.
                    if (!initialValues.TryGetValue(valueId, out IValue initialValue))
                    {
                        Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildValueDescriptors)}] No initial value for ID: {valueId}");
                        missingInitialValueIds.Add(valueId);
                    }

                    // NumberValue and LimitedNumberValue share one descriptor builder. The
                    // unsupported types returning null are the same as in ParseUiValueItem, so
                    // those types produce neither values nor descriptors.
                    valueDescriptor = componentValueMetadata.Type switch
                    {
                        "NumberValue" => BuildFloatValueDescriptor(valueId, componentValueMetadata, initialValue),
                        "LimitedNumberValue" => BuildFloatValueDescriptor(valueId, componentValueMetadata, initialValue),
                        "TextValue" => BuildTextValueDescriptor(valueId, componentValueMetadata, initialValue),
                        "StringValue" => BuildStringValueDescriptor(valueId, componentValueMetadata, initialValue),
                        "StringListValue" => BuildStringSelectionValueDescriptor(valueId, componentValueMetadata),
                        "ManualStringListValue" => BuildManualStringSelectionValueDescriptor(valueId, componentValueMetadata),
                        "BooleanValue" => BuildBooleanValueDescriptor(valueId, componentValueMetadata, initialValue),
                        "TimeScheduleValue" => BuildTimeScheduleValueDescriptor(valueId, componentValueMetadata, initialValue),
                        "ManualBoolValue" => BuildManualBooleanValueDescriptor(valueId, componentValueMetadata, initialValue, componentIndex),
                        "ManualNumberParameter" => BuildManualNumberParameterDescriptor(valueId, componentValueMetadata, initialValue, componentIndex),
                        "TimestampValue" => BuildDateTimeDescriptor(valueId, componentValueMetadata, initialValue),

                        "IpV4AddressValue" => null,
                        "DirectionalManualNumberParameter" => null,
                        "PointArrayValue" => null,
                        "PointOfTimeValue" => null,

                        //Hint: This is the most likely type to be relevant soon:
                        "RelationValue" => null,
                        "RelationArrayValue" => null,

                        _ => throw new TemplateParserException($"Parsing of ValueMetadataType '{componentValueMetadata.Type}' not known/implemented!")
                    };
                }
                catch (MandatoryValueException mvEx)
                {
                    mandatoryValueExceptionCounter++;
                    Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildValueDescriptors)}] Failed to parse value of type '{componentValueMetadata.Type}': {mvEx.Message}\nJSON: {componentValueMetadata.ToIndentedJson()}", mvEx);
                }
                catch (TemplateParserException templ)
                {
                    templateParserExceptionCounter++;
                    Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildValueDescriptors)}] Failed to parse value of type '{componentValueMetadata.Type}': {templ.Message}\nJSON: {componentValueMetadata.ToIndentedJson()}", templ);
                }
                catch (Exception ex)
                {
                    Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildValueDescriptors)}] Failed to parse value of type '{componentValueMetadata.Type}': {ex.Message}", ex);
                }

                // Reached both for unsupported types that returned null and after any caught
                // exception, so a failing entry is logged twice.
                if (valueDescriptor == null)
                {
                    Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildValueDescriptors)}] Failed to parse value metadata.\nJSON: {componentValueMetadata.ToIndentedJson()}");
                }
                else
                {
                    componentValues.Add(valueDescriptor);
                }
            }

            return componentValues;
        }

        /// <summary>
        /// Builds a menu node whose payload is a read-only grouping StringValueDescriptor carrying
        /// the menu's own ID and caption. Children come in a fixed order: first the referenced
        /// values in template order, then nested submenus by recursion. References to IDs that are
        /// not in valueDescriptors, such as values that failed to parse, are dropped without a log.
        /// </summary>
        private TreeNode<IValueDescriptor> BuildTreeNode(Submenu parsedSubmenu, IReadOnlyDictionary<string, IValueDescriptor> valueDescriptors)
        {
            if (parsedSubmenu.Type != SubmenuType.BasicMenu)
            {
                Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildTreeNode)}] Unsupported menu type '{parsedSubmenu.Type}'");
                return null;
            }

            // The menu ID is requested as mandatory and becomes the ID of the grouping descriptor.
            var menuValueId = AbstractTemplateParser.GrabStringValue(parsedSubmenu.AdditionalProperties, VALUE_ID, true, nameof(BuildTreeNode));
            // The text ID is optional. A missing one is logged and replaced by the constant text
            // 'null', so the menu still has a caption.
            ITextId textId = AbstractTemplateParser.GrabTextId(parsedSubmenu.AdditionalProperties, VALUE_META_TEXT_ID, false, nameof(BuildTreeNode));
            if (textId == null)
            {
                Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildTreeNode)}] 'TextId' for menu was null or empty.");
                textId = new ConstantTextId("null", true, true);
            }

            var paramObject = new StringValueDescriptor(menuValueId);
            IValueDescriptorWritable writableParamObject = paramObject;
            writableParamObject.ValueCategory = ValueCategory.GroupingEntry;
            writableParamObject.ReadPermission = Permission.Everyone;
            writableParamObject.WritePermission = Permission.None;

            // Caption and info text IDs are both derived from the one menu text ID, each with its
            // own prefix.
            ApplyTextIds(paramObject, textId);


            var node = new TreeNode<IValueDescriptor>(paramObject);

            IEnumerable<ValueRefMenu> valueRefMenu = GrabValueRefMenus(parsedSubmenu.AdditionalProperties, MENU_SUB_MENU_VALUES, false, nameof(BuildTreeNode));
            foreach (ValueRefMenu menuValue in valueRefMenu ?? Enumerable.Empty<ValueRefMenu>())
            {
                // The node wraps the same descriptor instance that is in the component's list, so
                // the menu tree and the flat list share descriptors.
                if (valueDescriptors.TryGetValue(menuValue.ValueRef, out IValueDescriptor value))
                {
                    var valueNode = new TreeNode<IValueDescriptor>(value);
                    node.AddChild(valueNode);
                }
            }

            IEnumerable<Submenu> subMenus = GrabSubmenus(parsedSubmenu.AdditionalProperties, MENU_SUB_MENU, false, nameof(BuildTreeNode));
            foreach (Submenu submenu in subMenus ?? Enumerable.Empty<Submenu>())
            {
                TreeNode<IValueDescriptor> menu = BuildTreeNode(submenu, valueDescriptors);
                if (menu != null)
                {
                    node.AddChild(menu);
                }
            }

            return node;
        }

        /// <summary>
        /// Fails on null inputs and otherwise delegates. A false result makes
        /// ParseComponentsInternal throw, so a facility template needs a resolvable facility ID.
        /// </summary>
        private bool TryProcessSystemComponent(Generated.Component systemComponent,
                                               IReadOnlyList<IValueDescriptor> systemComponentValueDescriptors,
                                               IReadOnlyDictionary<string, IValue> initialValues,
                                               out string facilityId)
        {
            if (systemComponent == null || systemComponentValueDescriptors == null)
            {
                Logger.Fatal($"[{nameof(ModelApiDtoConverter)}.{nameof(TryProcessSystemComponent)}] System component or it's value descriptors was null.");
                facilityId = null;
                return false;
            }

            return ProcessSystemComponentFacilityId(systemComponentValueDescriptors, initialValues, out facilityId);
        }

        /// <summary>
        /// Looks for the descriptor named 'facilityID' under its unprefixed name, then reads the
        /// initial value by descriptor ID. A string is used as it is, while an int is formatted
        /// with the invariant culture, so 42 becomes '42' whatever the locale. A missing descriptor
        /// or value returns false, and any other value type throws TemplateParserException.
        /// </summary>
        private bool ProcessSystemComponentFacilityId(IReadOnlyList<IValueDescriptor> systemComponentValueDescriptors, IReadOnlyDictionary<string, IValue> initialValues, out string facilityId)
        {
            facilityId = null;
            IValueDescriptor descriptor = systemComponentValueDescriptors.FirstOrDefault(x => x.Name == FACILITY_ID_VALUE_NAME);
            if (descriptor == null)
            {
                Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(TryProcessSystemComponent)}] No facility ID value definition found.");
                return false;
            }

            if (!initialValues.TryGetValue(descriptor.Id, out IValue initialValue))
            {
                Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(TryProcessSystemComponent)}] No facility ID value found.");
                return false;
            }

            //Note: This may be actually unnecessary since there should be some kind of conversion. If this is never hit, it should be ok to directly convert it.
            switch (initialValue)
            {
                case StringValue strVal:
                    facilityId = strVal.Value;
                    break;

                case IntValue intVal:
                    // Invariant formatting keeps the ID free of culture-specific characters such
                    // as group separators.
                    facilityId = intVal.Value.ToString(CultureInfo.InvariantCulture);
                    break;

                default:
                    var exceptionMessage = $"Facility ID value was of unexpected type: {initialValue.GetType().Name}";
                    Logger.Fatal(exceptionMessage);
                    throw new TemplateParserException(exceptionMessage);
            }

            return true;
        }

        /// <summary>
        /// Id, Editable and Value are mandatory, while Min, Max and DefaultValue are optional and
        /// stay null when absent. The sample above gives a FloatValue of 535 with null min, max and
        /// default.
        /// </summary>
        private static IValue BuildFloatValue(ValueItem facilityValueItem, DateTime timestamp)
        {
            /* {
             *    "_Id": "1f7a554c-c531-4a09-90be-f0a507a13907",
             *    "Editable": true,
             *    "Type": "NumberValue",
             *    "Value": 535
             * }      
             */
            IDictionary<string, object> properties = facilityValueItem.AdditionalProperties;
            GrabCommonValueProperties(properties, out var valueId, out var isEditable);

            float value = AbstractTemplateParser.GrabFloatValue(properties, VALUE, true, nameof(BuildFloatValue)).Unpack();

            float? min = AbstractTemplateParser.GrabFloatValue(properties, VALUE_META_NUMERIC_MIN_VALUE, false, nameof(BuildFloatValue));
            float? max = AbstractTemplateParser.GrabFloatValue(properties, VALUE_META_NUMERIC_MAX_VALUE, false, nameof(BuildFloatValue));
            float? defaultValue = AbstractTemplateParser.GrabFloatValue(properties, VALUE_META_DEFAULT_VALUE, false, nameof(BuildFloatValue));

            return new FloatValue(valueId, timestamp, value, isEditable, min, max, defaultValue);
        }

        /// <summary>
        /// Like BuildFloatValue, plus MinRefValue and MaxRefValue. These are mandatory only for
        /// editable values, because isEditable is passed as the isMandatory flag, so a read-only
        /// value may omit them and gets nulls.
        /// </summary>
        private static IValue BuildLimitedFloatValue(ValueItem facilityValueItem, DateTime timestamp)
        {
            IDictionary<string, object> properties = facilityValueItem.AdditionalProperties;
            GrabCommonValueProperties(properties, out var valueId, out var isEditable);

            float value = AbstractTemplateParser.GrabFloatValue(properties, VALUE, true, nameof(BuildLimitedFloatValue)).Unpack();

            float? min = AbstractTemplateParser.GrabFloatValue(properties, VALUE_META_NUMERIC_MIN_VALUE, false, nameof(BuildLimitedFloatValue));
            float? max = AbstractTemplateParser.GrabFloatValue(properties, VALUE_META_NUMERIC_MAX_VALUE, false, nameof(BuildLimitedFloatValue));
            float? defaultValue = AbstractTemplateParser.GrabFloatValue(properties, VALUE_META_DEFAULT_VALUE, false, nameof(BuildLimitedFloatValue));

            float? minReferenceValue = AbstractTemplateParser.GrabFloatValue(properties, "MinRefValue", isEditable, nameof(BuildLimitedFloatValue));
            float? maxReferenceValue = AbstractTemplateParser.GrabFloatValue(properties, "MaxRefValue", isEditable, nameof(BuildLimitedFloatValue));

            return new LimitedFloatValue(valueId, timestamp, value, isEditable, min, max, defaultValue, minReferenceValue, maxReferenceValue);
        }

        /// <summary>
        /// DefaultValue holds a text ID, not text. When present it is normalized with the default
        /// text prefix, and the raw Value string is kept next to it. The lengths are optional.
        /// </summary>
        private static IValue BuildTextValue(ValueItem facilityValueItem, DateTime timestamp)
        {
            /* {
             *    "_Id": "1f7a554c-c531-4a09-90be-f0a507a13907",
             *    "Editable": true,
             *    "Type": "TextValue",
             *    "Value": "25,4",
             *    "MinLength": 25,
             *    "MaxLength": 25
             * }
             */
            IDictionary<string, object> properties = facilityValueItem.AdditionalProperties;
            GrabCommonValueProperties(properties, out var valueId, out var isEditable);

            var value = AbstractTemplateParser.GrabStringValue(properties, VALUE, true, nameof(BuildTextValue));

            int? minLength = AbstractTemplateParser.GrabIntValue(properties, VALUE_META_TEXT_MIN_LENGTH, false, nameof(BuildTextValue));
            int? maxLength = AbstractTemplateParser.GrabIntValue(properties, VALUE_META_TEXT_MAX_LENGTH, false, nameof(BuildTextValue));
            ITextId defaultTextId = AbstractTemplateParser.GrabTextId(properties, VALUE_META_DEFAULT_VALUE, false, nameof(BuildTextValue));
            if (defaultTextId != null)
            {
                defaultTextId = TextIdTokenizer.GetCorrectedTextId(defaultTextId, TEXT_ID_DEFAULT_PREFIX);
            }

            return new TextValue(valueId, timestamp, value, isEditable, minLength, maxLength, defaultTextId);
        }

        /// <summary>
        /// Same shape as BuildTextValue but without a default text ID. The lengths read here are
        /// the bounds that BuildStringValueDescriptor later takes from this value.
        /// </summary>
        private static IValue BuildStringValue(ValueItem facilityValueItem, DateTime timestamp)
        {
            /* {
             *    "_Id": "d904423c-9cf1-46c7-8481-bc6055a09176",
             *    "Editable": false,
             *    "Type": "StringValue",
             *    "Value": "0.18.0"
             * }       
             */
            IDictionary<string, object> properties = facilityValueItem.AdditionalProperties;
            GrabCommonValueProperties(properties, out var valueId, out var isEditable);

            var value = AbstractTemplateParser.GrabStringValue(properties, VALUE, true, nameof(BuildStringValue));

            int? minLength = AbstractTemplateParser.GrabIntValue(properties, VALUE_META_TEXT_MIN_LENGTH, false, nameof(BuildStringValue));
            int? maxLength = AbstractTemplateParser.GrabIntValue(properties, VALUE_META_TEXT_MAX_LENGTH, false, nameof(BuildStringValue));

            return new StringValue(valueId, timestamp, value, isEditable, minLength, maxLength);
        }

        /// <summary>
        /// Value is mandatory, so a boolean item without it throws in the grab and the caller
        /// counts the failure.
        /// </summary>
        private static IValue BuildBoolValue(ValueItem facilityValueItem, DateTime timestamp)
        {

            /* {
             *    "_Id": "526eac89-eaf9-4f08-81de-12fa10270b3e",
             *    "Editable": true,
             *    "Type": "BooleanValue",
             *    "Value": false
             * }      
             */

            IDictionary<string, object> properties = facilityValueItem.AdditionalProperties;
            GrabCommonValueProperties(properties, out string valueId, out bool isEditable);

            var value = AbstractTemplateParser.GrabBoolValue(properties, VALUE, true, nameof(BuildBoolValue))
                                              .Unpack();

            return new BooleanValue(valueId, timestamp, value, isEditable);
        }

        /// <summary>
        /// OperationMode decides which field is read. In Normal mode the live Value becomes the
        /// value with mode Automatic; in Manual mode ManualValue becomes the value with mode
        /// Manual. The field that is not read may be absent, and any other mode integer throws
        /// TemplateParserException.
        /// </summary>
        private static IValue BuildManualBoolValue(ValueItem facilityValueItem, DateTime timestamp)
        {
            /* {
             *    "_Id": "7a35d1d4-2f94-40bc-9c8c-cc5a20289a76",
             *    "Editable": true,
             *    "Type": "ManualBoolValue",
             *    "Value": false,
             *    "ManualValue": false,
             *    "OperationMode": 0
             * }      
             */

            IDictionary<string, object> properties = facilityValueItem.AdditionalProperties;
            GrabCommonValueProperties(properties, out string valueId, out bool isEditable);

            var modeIntId = AbstractTemplateParser.GrabIntValue(properties, VALUE_OPERATION_MODE, true, nameof(BuildManualBoolValue))
                                                  .Unpack();

            bool value;
            ValueMode valueMode;
            if (modeIntId == (int)PropertyValue.ModeId.Normal)
            {
                value = AbstractTemplateParser.GrabBoolValue(properties, VALUE, true, nameof(BuildManualBoolValue))
                                              .Unpack();
                valueMode = ValueMode.Automatic;
            }
            else if (modeIntId == (int)PropertyValue.ModeId.Manual)
            {
                value = AbstractTemplateParser.GrabBoolValue(properties, VALUE_MANUAL_VALUE, true, nameof(BuildManualBoolValue))
                                              .Unpack();
                valueMode = ValueMode.Manual;
            }
            else
            {
                throw new TemplateParserException($"Unknown operation mode integer '{modeIntId}'");
            }

            return new DigitalValue(valueId, timestamp, value, valueMode, isEditable);
        }

        /// <summary>
        /// Unlike the manual boolean, both Value and ManualValue are mandatory whatever the mode,
        /// and both are stored. OperationMode maps the same way, and unknown integers throw.
        /// </summary>
        private static IValue BuildManualNumberValue(ValueItem facilityValueItem, DateTime timestamp)
        {
            IDictionary<string, object> properties = facilityValueItem.AdditionalProperties;
            GrabCommonValueProperties(properties, out string valueId, out bool isEditable);

            var value = AbstractTemplateParser.GrabFloatValue(properties, VALUE, true, nameof(BuildManualNumberValue))
                                              .Unpack();

            var manualValue = AbstractTemplateParser.GrabFloatValue(properties, VALUE_MANUAL_VALUE, true, nameof(BuildManualNumberValue))
                                                    .Unpack();

            var modeIntId = AbstractTemplateParser.GrabIntValue(properties, VALUE_OPERATION_MODE, true, nameof(BuildManualNumberValue))
                                                  .Unpack();

            ValueMode modeEnum = modeIntId switch
            {
                (int)PropertyValue.ModeId.Normal => ValueMode.Automatic,
                (int)PropertyValue.ModeId.Manual => ValueMode.Manual,
                _ => throw new TemplateParserException($"Unknown operation mode integer '{modeIntId}'")
            };

            var min = AbstractTemplateParser.GrabFloatValue(properties, VALUE_META_NUMERIC_MIN_VALUE, false, nameof(BuildManualNumberValue));
            var max = AbstractTemplateParser.GrabFloatValue(properties, VALUE_META_NUMERIC_MAX_VALUE, false, nameof(BuildManualNumberValue));
            var defaultValue = AbstractTemplateParser.GrabFloatValue(properties, VALUE_META_DEFAULT_VALUE, false, nameof(BuildManualNumberValue));

            return new ManualFloatValue(valueId, timestamp, value, manualValue, modeEnum, isEditable, min, max, defaultValue);
        }

        /// <summary>
        /// new DateTimeOffset(DateTime) takes its offset from DateTime.Kind. A Utc value gets
        /// offset zero, while Local or Unspecified values get the machine's local offset, so a
        /// timestamp parsed without a zone is treated as local time.
        /// </summary>
        private static IValue BuildDateTimeValue(ValueItem facilityValueItem, DateTime timestamp)
        {
            /* {
             *    "_Id": "3e450a23-3ecc-4f96-8ceb-db681c60c8d0",
             *    "Editable": false,
             *    "Type": "TimestampValue",
             *    "Value": "2020-12-22T15:33:21"
             * }
             */

            IDictionary<string, object> properties = facilityValueItem.AdditionalProperties;
            GrabCommonValueProperties(properties, out string valueId, out bool isEditable);


            DateTime value = AbstractTemplateParser.GrabDateTimeValue(properties, VALUE, true, nameof(BuildDateTimeValue))
                                                   .Unpack();

            var valueAsDateTimeOffset = new DateTimeOffset(value); //Hint: This conversion is potentially strange, but we don't know what else to do with it...

            return new DateTimeValue(valueId, timestamp, valueAsDateTimeOffset, isEditable);
        }

        /// <summary>
        /// Value and DefaultValue are option indices, not texts. The list of selectable indices is
        /// mandatory only for editable values. In the sample, index 0 is selected out of the
        /// selectable indices 0 to 4.
        /// </summary>
        private static IValue BuildStringListValue(ValueItem facilityValueItem, DateTime timestamp)
        {
            /*   {
             *      "_Id": "18ff534c-ccee-47db-9baa-c3344aa486ca",
             *      "Editable": true,
             *      "Type": "StringListValue",
             *      "Value": 0,
             *      "DefaultValue": 0,
             *      "SelectablePossibleValues": [
             *         0,
             *         1,
             *         2,
             *         3,
             *         4
             *      ]
             *   }
             */

            IDictionary<string, object> properties = facilityValueItem.AdditionalProperties;
            GrabCommonValueProperties(properties, out string valueId, out bool isEditable);

            var value = AbstractTemplateParser.GrabIntValue(properties, VALUE, true, nameof(BuildStringListValue))
                                              .Unpack();

            int? defaultValue = AbstractTemplateParser.GrabIntValue(properties, VALUE_META_DEFAULT_VALUE, false, nameof(BuildStringListValue));
            var selectablePossibleValues = AbstractTemplateParser.GrabIntArrayValue(properties, VALUE_META_STRING_LIST_SELECTABLE_POSSIBLE_VALUES, isEditable, nameof(BuildStringListValue));

            return new StringSelectionValue(valueId, timestamp, value, isEditable, selectablePossibleValues, defaultValue);
        }

        /// <summary>
        /// Reads only the field that matches the mode: Normal fills value, Manual fills
        /// manualValue, and the other keeps 0 in the resulting value. Unknown mode integers throw
        /// before either field is read. Default and selectable indices are handled as in
        /// BuildStringListValue.
        /// </summary>
        private static IValue BuildManualStringListValue(ValueItem facilityValueItem, DateTime timestamp)
        {
            /*   {
             *      "_Id": "3dc7f321-32ae-45cb-99f9-fdaa45510e66",
             *      "Editable": true,
             *      "Type": "ManualStringListValue",
             *      "Value": 1,
             *      "DefaultValue": 1,
             *      "SelectablePossibleValues": [
             *          0,
             *          1,
             *          2,
             *          3,
             *          4
             *      ],
             *      "ManualValue": 1,
             *      "OperationMode": 0
             *   }
             */

            IDictionary<string, object> properties = facilityValueItem.AdditionalProperties;
            GrabCommonValueProperties(properties, out string valueId, out bool isEditable);

            var modeIntId = AbstractTemplateParser.GrabIntValue(properties, VALUE_OPERATION_MODE, true, nameof(BuildManualStringListValue))
                                                  .Unpack();

            int value = 0;
            int manualValue = 0;
            ValueMode modeEnum;
            if (modeIntId == (int)PropertyValue.ModeId.Normal)
            {
                value = AbstractTemplateParser.GrabIntValue(properties, VALUE, true, nameof(BuildManualStringListValue))
                                              .Unpack();
                modeEnum = ValueMode.Automatic;
            }
            else if (modeIntId == (int)PropertyValue.ModeId.Manual)
            {
                manualValue = AbstractTemplateParser.GrabIntValue(properties, VALUE_MANUAL_VALUE, true, nameof(BuildManualStringListValue))
                                                    .Unpack();
                modeEnum = ValueMode.Manual;
            }
            else
            {
                throw new TemplateParserException($"Unknown operation mode integer '{modeIntId}'");
            }

            int? defaultValue = AbstractTemplateParser.GrabIntValue(properties, VALUE_META_DEFAULT_VALUE, false, nameof(BuildManualStringListValue));
            var selectablePossibleValues = AbstractTemplateParser.GrabIntArrayValue(properties, VALUE_META_STRING_LIST_SELECTABLE_POSSIBLE_VALUES, isEditable, nameof(BuildManualStringListValue));

            return new ManualStringSelectionValue(valueId, timestamp, value, manualValue, modeEnum, isEditable, selectablePossibleValues, defaultValue);
        }

        /// <summary>
        /// Value must be a JSON object. It is deserialized into the generated TimeSchedule, and any
        /// failure or null result is rethrown as TemplateParserException. Start and stop become a
        /// weekday plus minutes since midnight: Saturday 2:13 gives 2*60+13 = 133 and Sunday 3:37
        /// gives 217. An empty frame list is allowed and gives an empty schedule.
        /// </summary>
        private static IValue BuildTimeScheduleValue(ValueItem facilityValueItem, DateTime timestamp)
        {
            /*   {
             *      "_Id": "52ed59e7-e422-4d40-8566-128d7cbeb90e",
             *      "Editable": true,
             *      "Type": "TimeScheduleValue",
             *      "Value": {
             *         "Id": "c11b2b30-c163-41e4-abaa-0a3c3a98fb31",
             *         "TimeFrames": [
             *            {
             *               "Id": "e9ae32c0-a838-44f8-b125-bf5525c4314a",
             *               "StartTime": {
             *                  "Id": "bcced115-d42b-49d1-af9c-ac1baebed83a",
             *                  "WDay": "Monday",
             *                  "Hour": 0,
             *                  "Min": 30
             *               },
             *               "StopTime": {
             *                  "Id": "f3088116-513b-4de8-82db-593a2cb843ea",
             *                  "WDay": "Tuesday",
             *                  "Hour": 1,
             *                  "Min": 30
             *               }
             *            },
             *            {
             *               "Id": "ac91a44e-5bfe-4c48-b852-98a8560132cd",
             *               "StartTime": {
             *                  "Id": "8e659740-53a2-42f6-8de1-82b64cf99d12",
             *                  "WDay": "Saturday",
             *                  "Hour": 2,
             *                  "Min": 13
             *               },
             *               "StopTime": {
             *                  "Id": "3e1e7bf3-c109-43aa-bfd0-189c8128fe19",
             *                  "WDay": "Sunday",
             *                  "Hour": 3,
             *                  "Min": 37
             *               }
             *            }
             *         ],
             *         "Model": "gv_global.de",
             *         "TemplateVersion": "0.2.5",
             *         "Timestamp": "2020-12-22T15:01:03"
             *      }
             *   }
             */

            IDictionary<string, object> properties = facilityValueItem.AdditionalProperties;
            GrabCommonValueProperties(properties, out string valueId, out bool isEditable);

            var jsonValue = AbstractTemplateParser.GrabValue(properties, VALUE, true, nameof(BuildTimeScheduleValue));
            // Any token other than a JSON object is rejected here, and the message names its
            // actual type.
            if (!(jsonValue is JObject json))
            {
                throw new TemplateParserException($"Value for '{VALUE}' was of unexpected type. Expected: 'JObject', Actual: '{jsonValue.GetType().Name}'. Caller: {nameof(BuildTimeScheduleValue)}");
            }

            Generated.TimeSchedule schedule;
            try
            {
                schedule = json.ToObject<Generated.TimeSchedule>();
                if (schedule == null) { throw new JsonSerializationException("Failed to serialize time schedule."); }
            }
            catch (Exception ex)
            {
                throw new TemplateParserException($"Failed to convert '{nameof(JObject)}' to '{nameof(Generated.TimeSchedule)}'. Caller: {nameof(BuildTimeScheduleValue)}", ex);
            }

            // Only a warning: the value is still built, and callers get an empty schedule.
            if (schedule.TimeFrames.Count == 0) { Logging.Logger.Default().Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildTimeScheduleValue)}] Received time schedule without any time frames. An empty value will be the result."); }

            var timeFrames = new List<AbstractTimeFrame>(schedule.TimeFrames.Count);
            foreach (Generated.TimeFrame timeFrame in schedule.TimeFrames)
            {
                Generated.PointOfTime startTime = timeFrame.StartTime;
                Generated.PointOfTime endTime = timeFrame.StopTime;

                // ConvertToDto(DayOfWeek, int) performs the reverse conversion when sending,
                // splitting 133 back into Hour 2 and Min 13.
                var startWeekDay = Weekday.GetDayOfWeekFromInt(startTime.WDay);
                var startTotalMinutes = startTime.Hour * 60 + startTime.Min;
                System.DayOfWeek endWeekDay = Weekday.GetDayOfWeekFromInt(endTime.WDay);
                var endTotalMinutes = endTime.Hour * 60 + endTime.Min;
                // TimeFrame here is the business type aliased at the top of the file, not the
                // generated DTO.
                timeFrames.Add(new TimeFrame(startWeekDay, startTotalMinutes, endWeekDay, endTotalMinutes));
            }

            return new TimeScheduleValue(valueId, timestamp, timeFrames, isEditable);
        }

        /// <summary>
        /// Reads the two fields that every value item needs. Both are mandatory, so an item without
        /// an ID or Editable flag fails before any type-specific field is read.
        /// </summary>
        private static void GrabCommonValueProperties(IDictionary<string, object> additionalProperties, out string id, out bool isEditable)
        {
            id = AbstractTemplateParser.GrabStringValue(additionalProperties, VALUE_ID, true, nameof(GrabCommonValueProperties));
            isEditable = AbstractTemplateParser.GrabBoolValue(additionalProperties, VALUE_IS_EDITABLE, true, nameof(GrabCommonValueProperties))
                                               .Unpack();
        }

        //Parsing the template and setting up the value descriptors
        //{
        //    "_Id": "1f7a554c-c531-4a09-90be-f0a507a13907",
        //    "Editable": true,
        //    "Type": "NumberValue",
        //    "Value": 535,
        //    "Min": 0.0,
        //    "Max": 100.0,
        //    "DefaultValue": 0.0
        //},
        //{
        //    "_Id": "d904423c-9cf1-46c7-8481-bc6055a09176",
        //    "Editable": false,
        //    "Type": "StringValue",
        //    "Value": "0.18.0"
        //}
        //{
        //    "_Id": "526eac89-eaf9-4f08-81de-12fa10270b3e",
        //    "Editable": true,
        //    "Type": "BooleanValue",
        //    "Value": false
        //}
        //{
        //    "_Id": "7a35d1d4-2f94-40bc-9c8c-cc5a20289a76",
        //    "Editable": true,
        //    "Type": "ManualBoolValue",
        //    "Value": false,
        //    "ManualValue": false,
        //    "OperationMode": 0
        //}
        //{
        //    "_Id": "73b42338-b099-48d0-a9a8-105b0e9d81e3",
        //    "Editable": false,
        //    "Type": "TimestampValue",
        //    "Value": "2020-12-22T15:34:00"
        //},
        //{
        //    "_Id": "3e450a23-3ecc-4f96-8ceb-db681c60c8d0",
        //    "Editable": false,
        //    "Type": "TimestampValue",
        //    "Value": "2020-12-22T15:33:21"
        // }
        //
        //{
        //    "_Id": "18ff534c-ccee-47db-9baa-c3344aa486ca",
        //    "Editable": true,
        //    "Type": "StringListValue",
        //    "Value": 0,
        //    "DefaultValue": 0,
        //    "SelectablePossibleValues": [
        //    0,
        //    1,
        //    2,
        //    3,
        //    4
        //    ]
        //},
        //{
        //    "_Id": "3dc7f321-32ae-45cb-99f9-fdaa45510e66",
        //    "Editable": true,
        //    "Type": "ManualStringListValue",
        //    "Value": 1,
        //    "DefaultValue": 1,
        //    "SelectablePossibleValues": [
        //    0,
        //    1,
        //    2,
        //    3,
        //    4
        //    ],
        //    "ManualValue": 1,
        //    "OperationMode": 0
        //},
        //{
        //    "_Id": "dc22bf83-e5b3-4736-b299-5e2e878054f9",
        //    "Editable": false,
        //    "Type": "TextValue",
        //    "Value": "12.3",
        //    "MinLength": 0,
        //    "MaxLength": 4
        //},
        //{
        //    "_Id": "1f7a554c-c531-4a09-90be-f0a507a13907",
        //    "Editable": true,
        //    "Type": "NumberValue",
        //    "Value": 535,
        //    "Min": 0.0,
        //    "Max": 100.0,
        //    "DefaultValue": 0.0
        //},
        //{
        //    "_Id": "1f7a554c-c531-4a09-90be-f0a507a13907",
        //    "Editable": true,
        //    "Type": "NumberValue",
        //    "Value": 535,
        //    "Min": 0.0,
        //    "Max": 100.0,
        //    "DefaultValue": 0.0
        //},
        //{
        //    "_Id": "52ed59e7-e422-4d40-8566-128d7cbeb90e",
        //    "Editable": true,
        //    "Type": "TimeScheduleValue",
        //    "Value": {
        //    "Id": "c11b2b30-c163-41e4-abaa-0a3c3a98fb31",
        //    "TimeFrames": [
        //    {
        //        "Id": "e9ae32c0-a838-44f8-b125-bf5525c4314a",
        //    "StartTime": {
        //        "Id": "bcced115-d42b-49d1-af9c-ac1baebed83a",
        //    "WDay": "Monday",
        //    "Hour": 0,
        //    "Min": 30
        //},
        //"StopTime": {
        //    "Id": "f3088116-513b-4de8-82db-593a2cb843ea",
        //    "WDay": "Tuesday",
        //    "Hour": 1,
        //    "Min": 30
        //}
        //},
        //{
        //    "Id": "ac91a44e-5bfe-4c48-b852-98a8560132cd",
        //    "StartTime": {
        //        "Id": "8e659740-53a2-42f6-8de1-82b64cf99d12",
        //    "WDay": "Saturday",
        //    "Hour": 2,
        //    "Min": 13
        //},
        //"StopTime": {
        //    "Id": "3e1e7bf3-c109-43aa-bfd0-189c8128fe19",
        //    "WDay": "Sunday",
        //    "Hour": 3,
        //    "Min": 37
        //}
        //}
        //],
        //"Model": "hc_base.de",
        //"TemplateVersion": "0.2.5",
        //"Timestamp": "2020-12-22T15:01:03"
        //}

        #region component values

        private FloatValueDescriptor BuildFloatValueDescriptor(string valueId, ValueMetadata parsedValue, IValue initialValue, int? componentIndex = null)
        {
            // A mismatched initial value type is logged but not fatal, and is then treated like no
            // value. Decimal places are mandatory. Only live values get a range: Min and Max are
            // mandatory, and the default comes from the metadata, else from the initial value's
            // default, else from Min. So a metadata default absent with an initial default of 20
            // gives 20, and neither with Min 0 gives 0.
            var initialFloatValue = initialValue as FloatValue;
            if (initialFloatValue == null && initialValue != null)
            {
                Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildFloatValueDescriptor)}] Unexpected initial value type '{initialValue.GetType().Name}'.");
            }

            var additionalProperties = parsedValue.AdditionalProperties;
            Generated.ValueCategory valueCategory = parsedValue.ValueCategory;

            // The unit may be null, either because the template has none or because
            // Units.ShouldIncludeUnit rejects its ID.
            ITextId unit = GrabUnitValue(additionalProperties, VALUE_META_UNIT_ID, VALUE_META_UNIT_TEXT_ID, false, nameof(BuildFloatValueDescriptor));
            var decimalPlacesCount = AbstractTemplateParser.GrabIntValue(additionalProperties, VALUE_META_NUMERIC_DECIMALS, true, nameof(BuildFloatValueDescriptor))
                                                           .Unpack();

            FloatValueDescriptor valueDescriptor;

            if (valueCategory == Generated.ValueCategory.LiveValue)
            {
                var min = AbstractTemplateParser.GrabFloatValue(additionalProperties, VALUE_META_NUMERIC_MIN_VALUE, true, nameof(BuildFloatValueDescriptor))
                                                .Unpack();

                var max = AbstractTemplateParser.GrabFloatValue(additionalProperties, VALUE_META_NUMERIC_MAX_VALUE, true, nameof(BuildFloatValueDescriptor))
                                                .Unpack();

                // Equal bounds only produce a warning. FLOAT_TOLERANCE_MIN_MAX is the difference
                // below which the bounds count as equal.
                if (Math.Abs(min - max) < FLOAT_TOLERANCE_MIN_MAX)
                {
                    Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildFloatValueDescriptor)}] Equal value for minimum and maximum: {min}");
                }

                var stepWidth = AbstractTemplateParser.GrabFloatValue(additionalProperties, VALUE_META_NUMERIC_STEP_WIDTH, false, nameof(BuildFloatValueDescriptor));

                var defaultValue = AbstractTemplateParser.GrabFloatValue(additionalProperties, VALUE_META_DEFAULT_VALUE, false, nameof(BuildFloatValueDescriptor)) ?? initialFloatValue?.DefaultValue;

                // Without a step width, -1f is passed to the constructor. A width that is present
                // is also assigned to StepWidth after construction.
                valueDescriptor = new FloatValueDescriptor(valueId, decimalPlacesCount, min, max, defaultValue ?? min, stepWidth ?? -1f);
                if (stepWidth.HasValue)
                {
                    valueDescriptor.StepWidth = stepWidth.Value;
                }
            }
            else
            {
                // Categories other than LiveValue get only the decimals: no range, no default and
                // no step width.
                valueDescriptor = new FloatValueDescriptor(valueId, decimalPlacesCount, -1f);
            }

            ((IValueDescriptorWritable)valueDescriptor).Unit = unit;

            // componentIndex is boxed into the object placeholder argument. A null int? boxes to
            // null, so a plain NumberValue takes the no-placeholder branch in ApplyCommonValues,
            // while ManualNumberParameter passes a real index.
            ApplyCommonValues(valueDescriptor, parsedValue, componentIndex);

            return valueDescriptor;
        }

        /// <summary>
        /// Returns a TextValueDescriptor typed as StringValueDescriptor, and BuildComponent relies
        /// on the runtime type to derive captions. The default text ID falls back from the metadata
        /// to the initial value and then to an empty constant text, so it is never null afterwards.
        /// </summary>
        private StringValueDescriptor BuildTextValueDescriptor(string valueId, ValueMetadata parsedValue, IValue initialValue)
        {
            var initialTextValue = initialValue as TextValue;
            if (initialTextValue == null && initialValue != null)
            {
                Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildTextValueDescriptor)}] Unexpected initial value type '{initialValue.GetType().Name}'.");
            }

            var additionalProperties = parsedValue.AdditionalProperties;
            Generated.ValueCategory valueCategory = parsedValue.ValueCategory;

            ITextId defaultTextId = AbstractTemplateParser.GrabTextId(additionalProperties, VALUE_META_DEFAULT_VALUE, false, nameof(BuildTextValueDescriptor));
            
            defaultTextId = TextIdTokenizer.GetCorrectedTextId(defaultTextId, TEXT_ID_DEFAULT_PREFIX);

            if (defaultTextId == null)
            {
                defaultTextId = initialTextValue?.DefaultTextId;
            }

            if (defaultTextId == null)
            {
                Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildTextValueDescriptor)}] No default text ID found.");
                defaultTextId = new ConstantTextId("", false, false);
            }

            TextValueDescriptor valueDescriptor;

            // Live text values additionally need MinLength and MaxLength, both mandatory. Other
            // categories get a descriptor without length bounds.
            if (valueCategory == Generated.ValueCategory.LiveValue)
            {
                var minLength = AbstractTemplateParser.GrabIntValue(additionalProperties, VALUE_META_TEXT_MIN_LENGTH, true, nameof(BuildTextValueDescriptor))
                                                      .Unpack();

                var maxLength = AbstractTemplateParser.GrabIntValue(additionalProperties, VALUE_META_TEXT_MAX_LENGTH, true, nameof(BuildTextValueDescriptor))
                                                      .Unpack();

                valueDescriptor = new TextValueDescriptor(valueId, defaultTextId, minLength, maxLength);
            }
            else
            {
                valueDescriptor = new TextValueDescriptor(valueId, defaultTextId);
            }

            ApplyCommonValues(valueDescriptor, parsedValue);

            return valueDescriptor;
        }

        /// <summary>
        /// The lengths come from the initial StringValue, not from the metadata. Both must be
        /// present for a bounded descriptor; otherwise an unbounded one is used, which includes the
        /// case of no initial value.
        /// </summary>
        private StringValueDescriptor BuildStringValueDescriptor(string valueId, ValueMetadata parsedValue, IValue initialValue)
        {
            var initialStringValue = initialValue as StringValue;
            if (initialStringValue == null && initialValue != null)
            {
                Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildStringValueDescriptor)}] Unexpected initial value type '{initialValue.GetType().Name}'.");
            }

            int? minLength = initialStringValue?.MinLength;
            int? maxLength = initialStringValue?.MaxLength;

            StringValueDescriptor valueDescriptor;
            if (minLength != null && maxLength != null)
            {
                valueDescriptor = new StringValueDescriptor(valueId, minLength.Value, maxLength.Value);
            }
            else
            {
                valueDescriptor = new StringValueDescriptor(valueId);
            }

            ApplyCommonValues(valueDescriptor, parsedValue);

            return valueDescriptor;
        }

        /// <summary>
        /// The options are read from the metadata's possible-values list and keyed by their integer
        /// value. The current selection is not part of the descriptor.
        /// </summary>
        private StringSelectionValueDescriptor BuildStringSelectionValueDescriptor(string valueId, ValueMetadata parsedValue)
        {
            /*
             * "_Id": "18ff534c-ccee-47db-9baa-c3344aa486ca",
             * "Editable": true,
             * "Type": "StringListValue",
             * "Value": 0,
             * "DefaultValue": 0,
             * "SelectablePossibleValues": [
             *     0,
             *     1,
             *     2,
             *     3,
             *     4
             * ]
             */

            // Note: TextIds, View, IconId, etc. All this data still needs to be parsed, it's not available here yet!

            IReadOnlyDictionary<int, StringSelectionOption> possibleValues = GrabPossibleStringSelectionValues(parsedValue, VALUE_META_STRING_LIST_POSSIBLE_VALUES, true, nameof(BuildStringSelectionValueDescriptor));

            var valueDescriptor = new StringSelectionValueDescriptor(valueId, possibleValues);

            ApplyCommonValues(valueDescriptor, parsedValue);

            return valueDescriptor;
        }

        private StringSelectionValueDescriptor BuildManualStringSelectionValueDescriptor(string valueId, ValueMetadata parsedValue)
        {
            /*
             * "_Id": "3dc7f321-32ae-45cb-99f9-fdaa45510e66",
             * "Editable": true,
             * "Type": "ManualStringListValue",
             * "Value": 1,
             * "DefaultValue": 1,
             * "SelectablePossibleValues": [
             *     0,
             *     1,
             *     2,
             *     3,
             *     4
             * ],
             * "ManualValue": 1,
             * "OperationMode": 0
             */

            // Note: TextIds, View, IconId, etc. All this data still needs to be parsed, it's not available here yet!

            IReadOnlyDictionary<int, StringSelectionOption> possibleValues = GrabPossibleStringSelectionValues(parsedValue, VALUE_META_STRING_LIST_POSSIBLE_VALUES, true, nameof(BuildManualStringSelectionValueDescriptor));
            // The overrides below run after ApplyCommonValues, which would otherwise leave the
            // category, overridability and write permission taken from the metadata. They make the
            // value an overridable current value with write permission Nobody.
            var valueDescriptor = new ManualStringSelectionValueDescriptor(valueId, possibleValues);

            ApplyCommonValues(valueDescriptor, parsedValue);

            IValueDescriptorWritable writableValueDescriptor = valueDescriptor;
            writableValueDescriptor.ValueCategory = ValueCategory.CurrentValue;
            writableValueDescriptor.IsOverridable = true;
            writableValueDescriptor.WritePermission = Permission.Nobody;

            return valueDescriptor;
        }

        /// <summary>
        /// The default comes from the initial BooleanValue when there is one; otherwise the
        /// descriptor is built without a default.
        /// </summary>
        private BooleanValueDescriptor BuildBooleanValueDescriptor(string valueId, ValueMetadata parsedValue, IValue initialValue)
        {
            /*   {
             *      "_Id": "526eac89-eaf9-4f08-81de-12fa10270b3e",
             *      "Editable": true,
             *      "Type": "BooleanValue",
             *      "Value": false
             *   }
             */

            var initialBoolValue = initialValue as BooleanValue;
            if (initialBoolValue == null && initialValue != null)
            {
                Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildBooleanValueDescriptor)}] Unexpected initial value type '{initialValue.GetType().Name}'.");
            }

            var defaultValue = initialBoolValue?.DefaultValue;

            var valueDescriptor = defaultValue != null
                ? new BooleanValueDescriptor(valueId, defaultValue.Value)
                : new BooleanValueDescriptor(valueId);

            ApplyCommonValues(valueDescriptor, parsedValue);

            return valueDescriptor;
        }

        /// <summary>
        /// The initial value is only type-checked, not read. As with the manual string list, the
        /// category, overridable flag and write permission are forced after ApplyCommonValues so
        /// that they take precedence over the metadata.
        /// </summary>
        private DigitalValueDescriptor BuildManualBooleanValueDescriptor(string valueId, ValueMetadata parsedValue, IValue initialValue, int componentIndex)
        {
            /*   {
             *      "_Id": "7a35d1d4-2f94-40bc-9c8c-cc5a20289a76",
             *      "Editable": true,
             *      "Type": "ManualBoolValue",
             *      "Value": false,
             *      "ManualValue": false,
             *      "OperationMode": 0
             *   }
             */

            if (initialValue as DigitalValue == null && initialValue != null)
            {
                Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildManualBooleanValueDescriptor)}] Unexpected initial value type '{initialValue.GetType().Name}'.");
            }

            var valueDescriptor = new DigitalValueDescriptor(valueId);

            ApplyCommonValues(valueDescriptor, parsedValue);

            IValueDescriptorWritable writableValueDescriptor = valueDescriptor;
            writableValueDescriptor.IsOverridable = true;
            writableValueDescriptor.WritePermission = Permission.Nobody;
            writableValueDescriptor.ValueCategory = ValueCategory.CurrentValue;

            return valueDescriptor;
        }

        /// <summary>
        /// Reuses the number descriptor, including the component index for text ID placeholders,
        /// then applies the manual-value settings afterwards. A template with the LiveValue
        /// category therefore still needs Min and Max here.
        /// </summary>
        private FloatValueDescriptor BuildManualNumberParameterDescriptor(string valueId, ValueMetadata parsedValue, IValue initialValue, int componentIndex)
        {
            /*   {
             *      "_Id": "6b9f926b-5d5f-49a7-b343-5910f5bf71e0",
             *      "Editable": false,
             *      "Type": "ManualNumberParameter",
             *      "Value": 46.5,
             *      "Min": 0.0,
             *      "Max": 75.0,
             *      "ManualValue": 46.5,
             *      "OperationMode": 0
             *   }
             */

            FloatValueDescriptor valueDescriptor = BuildFloatValueDescriptor(valueId, parsedValue, initialValue, componentIndex);

            IValueDescriptorWritable writableValueDescriptor = valueDescriptor;
            writableValueDescriptor.IsOverridable = true;
            writableValueDescriptor.WritePermission = Permission.Nobody;
            writableValueDescriptor.ValueCategory = ValueCategory.CurrentValue;

            return valueDescriptor;
        }

        /// <summary>
        /// Whatever write permission the metadata gives is replaced by Nobody. ValueCategory is
        /// changed too, but only inside that branch, so metadata that already says Nobody keeps its
        /// mapped category.
        /// </summary>
        private DateTimeValueDescriptor BuildDateTimeDescriptor(string valueId, ValueMetadata parsedValue, IValue initialValue)
        {
            /*   {
             *      "_Id": "3e450a23-3ecc-4f96-8ceb-db681c60c8d0",
             *      "Editable": false,
             *      "Type": "TimestampValue",
             *      "Value": "2020-12-22T15:33:21"
             *   }
             */

            if (initialValue as DateTimeValue == null && initialValue != null)
            {
                Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildDateTimeDescriptor)}] Unexpected initial value type '{initialValue.GetType().Name}'.");
            }

            var valueDescriptor = new DateTimeValueDescriptor(valueId);

            ApplyCommonValues(valueDescriptor, parsedValue);

            if (valueDescriptor.WritePermission != Permission.Nobody)
            {
                Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildDateTimeDescriptor)}] Changed write permission to 'Nobody' since editing such value is not supported yet.");
                IValueDescriptorWritable writableValueDescriptor = valueDescriptor;
                writableValueDescriptor.WritePermission = Permission.Nobody;
                writableValueDescriptor.ValueCategory = ValueCategory.CurrentValue;
            }

            return valueDescriptor;
        }

        /// <summary>
        /// The category is set to TimeSchedule after ApplyCommonValues, so the template category
        /// only matters in two ways: INVALID still throws in there, and ManualValue still leaves
        /// the descriptor overridable.
        /// </summary>
        private TimeScheduleValueDescriptor BuildTimeScheduleValueDescriptor(string valueId, ValueMetadata parsedValue, IValue initialValue)
        {
            /*   {
             *      "_Id": "52ed59e7-e422-4d40-8566-128d7cbeb90e",
             *      "Editable": true,
             *      "Type": "TimeScheduleValue",
             *      "Value": {
             *         "Id": "c11b2b30-c163-41e4-abaa-0a3c3a98fb31",
             *         "TimeFrames": [
             *            {
             *               "Id": "e9ae32c0-a838-44f8-b125-bf5525c4314a",
             *               "StartTime": {
             *                  "Id": "bcced115-d42b-49d1-af9c-ac1baebed83a",
             *                  "WDay": "Monday",
             *                  "Hour": 0,
             *                  "Min": 30
             *               },
             *               "StopTime": {
             *                  "Id": "f3088116-513b-4de8-82db-593a2cb843ea",
             *                  "WDay": "Tuesday",
             *                  "Hour": 1,
             *                  "Min": 30
             *               }
             *            },
             *            {
             *               "Id": "ac91a44e-5bfe-4c48-b852-98a8560132cd",
             *               "StartTime": {
             *                  "Id": "8e659740-53a2-42f6-8de1-82b64cf99d12",
             *                  "WDay": "Saturday",
             *                  "Hour": 2,
             *                  "Min": 13
             *               },
             *               "StopTime": {
             *                  "Id": "3e1e7bf3-c109-43aa-bfd0-189c8128fe19",
             *                  "WDay": "Sunday",
             *                  "Hour": 3,
             *                  "Min": 37
             *               }
             *            }
             *         ],
             *         "Model": "hc_base.de",
             *         "TemplateVersion": "0.2.5",
             *         "Timestamp": "2020-12-22T15:01:03"
             *      }
             *   }
             */

            if (initialValue as TimeScheduleValue == null && initialValue != null)
            {
                Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildTimeScheduleValueDescriptor)}] Unexpected initial value type '{initialValue.GetType().Name}'.");
            }

            var valueDescriptor = new TimeScheduleValueDescriptor(valueId);


            ApplyCommonValues(valueDescriptor, parsedValue);

            ((IValueDescriptorWritable)valueDescriptor).ValueCategory = ValueCategory.TimeSchedule;

            return valueDescriptor;
        }

        /// <summary>
        /// Copies name, text IDs, read and write permissions, category and overridability from the
        /// metadata onto a descriptor. Builders that need other settings overwrite them afterwards.
        /// The name and text ID are requested as mandatory, and a null or empty text ID is still
        /// replaced by a constant text made from the name. The descriptor must implement
        /// IValueDescriptorWritable or the cast throws.
        /// </summary>
        private void ApplyCommonValues(IValueDescriptor valueDescriptor, ValueMetadata parsedValue, object placeholderValue = null)
        {
            var additionalProperties = parsedValue.AdditionalProperties;

            var name = AbstractTemplateParser.GrabStringValue(additionalProperties, VALUE_META_NAME, true, nameof(ApplyCommonValues));

            ITextId textId, fullTextId;
            // With a placeholder value, TEXT_ID_PLACEHOLDER in the text IDs is replaced by that
            // value, for example by the component index.
            if (placeholderValue == null)
            {
                textId = AbstractTemplateParser.GrabTextId(additionalProperties, VALUE_META_TEXT_ID, true, nameof(ApplyCommonValues));
                fullTextId = AbstractTemplateParser.GrabTextId(additionalProperties, VALUE_META_FULL_QUALIFIED_TEXT_ID, false, nameof(ApplyCommonValues));
            }
            else
            {
                textId = AbstractTemplateParser.GrabTextId(additionalProperties,
                                                             VALUE_META_TEXT_ID,
                                                             true,
                                                             TEXT_ID_PLACEHOLDER,
                                                             placeholderValue,
                                                             nameof(ApplyCommonValues));

                fullTextId = AbstractTemplateParser.GrabTextId(additionalProperties,
                                                                 VALUE_META_FULL_QUALIFIED_TEXT_ID,
                                                                 false,
                                                                 TEXT_ID_PLACEHOLDER,
                                                                 placeholderValue,
                                                                 nameof(ApplyCommonValues));
            }

            // Unmapped permissions throw ArgumentOutOfRangeException. BuildValueDescriptors
            // catches this in its general handler and drops the descriptor.
            Permission readPermission = ConvertPermission(parsedValue.ReadPermission);
            Permission writePermission = ConvertPermission(parsedValue.WritePermission);

            Generated.ValueCategory valueCategory = parsedValue.ValueCategory;
            var valueIsOverridable = false;

            // ManualValue is the only category marked overridable, and it shares CurrentValue with
            // LiveValue. INVALID and unknown categories throw TemplateParserException, which
            // BuildValueDescriptors counts as a parser exception.
            Common.Values.ValueCategory valueCategoryIndependent;
            switch (valueCategory)
            {
                case Generated.ValueCategory.Parameter: valueCategoryIndependent = ValueCategory.Parameter; break;
                case Generated.ValueCategory.LiveValue: valueCategoryIndependent = ValueCategory.CurrentValue; break;
                case Generated.ValueCategory.ManualValue:
                    valueIsOverridable = true;
                    valueCategoryIndependent = ValueCategory.CurrentValue;
                    break;
                case Generated.ValueCategory.INVALID:
                default: throw new TemplateParserException($"Unknown value category: {valueCategory}");
            }

            var writableValueDescriptor = (IValueDescriptorWritable)valueDescriptor;
            writableValueDescriptor.Name = name;
            writableValueDescriptor.ReadPermission = readPermission;
            writableValueDescriptor.WritePermission = writePermission;
            writableValueDescriptor.ValueCategory = valueCategoryIndependent;

            writableValueDescriptor.IsOverridable = valueIsOverridable;

            if (TextIdExtensions.IsNullOrEmpty(textId))
            {
                Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(ApplyCommonValues)}] Text ID was null or empty! JSON:\n{parsedValue.ToIndentedJson()}");
                // For example, name 'flowTemp' with no text ID gets the constant text 'flowTemp',
                // and a null name gives '<null-text-id>'.
                textId = new ConstantTextId(name ?? "<null-text-id>", true, true);
            }
            ApplyTextIds(writableValueDescriptor, textId);

            // The fully qualified text ID is optional and goes through GetCorrectedTextId even
            // when absent.
            writableValueDescriptor.FullQualifiedCaptionTextId = TextIdTokenizer.GetCorrectedTextId(fullTextId, TEXT_ID_DEFAULT_PREFIX);
        }

        #endregion

        #region conversion helpers


        /// <summary>
        /// Both text IDs come from the same source and differ only in prefix. A null source leaves
        /// the descriptor's current text IDs untouched.
        /// </summary>
        private static void ApplyTextIds(IValueDescriptorWritable writableValueDescriptor, ITextId textId)
        {
            if (textId == null) { return; }

            writableValueDescriptor.CaptionTextId = TextIdTokenizer.GetCorrectedTextId(textId, TEXT_ID_DEFAULT_PREFIX);
            writableValueDescriptor.InfoTextId = TextIdTokenizer.GetCorrectedTextId(textId, TEXT_ID_INFO_PREFIX);
        }

        /// <summary>
        /// Reads the numeric unit ID first and lets Units.ShouldIncludeUnit decide whether any unit
        /// applies. Only then is the unit text ID read and prefixed. A null result means no unit,
        /// whichever of the two checks produced it.
        /// </summary>
        private static ITextId GrabUnitValue(IDictionary<string, object> additionalProperties,
                                             string idName,
                                             string textIdName,
                                             bool isMandatory,
                                             [CallerMemberName] string caller = null)
        {

            if (!Units.ShouldIncludeUnit(GrabIntValue(additionalProperties, idName, isMandatory, caller)))
            {
                return null;
            }

            ITextId textId = AbstractTemplateParser.GrabTextId(additionalProperties, textIdName, isMandatory, caller);
            if (textId == null)
            {
                return null;
            }

            textId = TextIdTokenizer.GetCorrectedTextId(textId, TEXT_ID_DEFAULT_PREFIX);
            return textId;

        }

        /// <summary>
        /// Turns the JSON array of possible values into a dictionary keyed by each option's integer
        /// value. A missing list gives an empty dictionary and a warning, while a non-array or
        /// unconvertible value throws TemplateParserException. Options without a text ID get a
        /// label like 'Value 3 (no text-ID)', and options without a write permission default to
        /// Everyone.
        /// </summary>
        private IReadOnlyDictionary<int, StringSelectionOption> GrabPossibleStringSelectionValues(
            ValueMetadata parsedValue,
            string name,
            bool isMandatory,
            [CallerMemberName] string caller = null)
        {
            object jsonValue = AbstractTemplateParser.GrabValue(parsedValue.AdditionalProperties, name, isMandatory, caller);
            if (jsonValue == null)
            {
                var warnMessage = $"Possible value selection was null. Caller: {caller}";
                Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(GrabPossibleStringSelectionValues)}] {warnMessage}");
                return new Dictionary<int, StringSelectionOption>(0);
            }

            PossibleValue[] values;
            try
            {
                // as JArray yields null for any other token type, and the check below turns that
                // null into the 'unexpected type' exception.
                values = (jsonValue as JArray)?.ToObject<PossibleValue[]>();
            }
            catch (Exception ex)
            {
                throw new TemplateParserException($"Failed to convert JArray to possible value array. Caller: {caller}", ex);
            }
            if (values == null) { throw new TemplateParserException($"Possible value array was of unexpected type '{jsonValue.GetType().Name}' Caller: {caller}"); }


            var possibleValues = new Dictionary<int, StringSelectionOption>(values.Length);
            foreach (PossibleValue value in values)
            {
                var key = value.Value;
                ITextId textId = TextIdTokenizer.Parse(value.TextId);
                textId = TextIdTokenizer.GetCorrectedTextId(textId, TEXT_ID_DEFAULT_PREFIX);
                if (String.IsNullOrWhiteSpace(value.TextId))
                {
                    var jsonStr = parsedValue.ToIndentedJson();
                    Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildStringSelectionValueDescriptor)}] 'TextId' is empty. JSON:\n{jsonStr}");
                    textId = new ConstantTextId($"Value {key} (no text-ID)", true, true);
                }
                var icon = value.IconId;
                Permission? permission = ConvertPermission(value.WritePermission, false, nameof(GrabPossibleStringSelectionValues));

                var selectionOption = new StringSelectionOption(key, textId, icon, permission ?? Permission.Everyone);

                // A repeated key keeps the first option, and later ones are only logged.
                if (!possibleValues.TryAdd(selectionOption.Key, selectionOption))
                {
                    Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildStringSelectionValueDescriptor)}] Duplicate selection key found: '{value.Value}', ID: {value._Id}");
                }
            }

            return possibleValues;
        }

        /// <summary>
        /// Null returns null unless the permission is mandatory, in which case it throws
        /// MandatoryValueException. INVALID is treated like None, and a value outside the enum
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        private static Permission? ConvertPermission(PossibleValueWritePermission? parsedPermission, bool isMandatory, [CallerMemberName] string caller = null)
        {
            if (parsedPermission == null)
            {
                if (isMandatory) { throw new MandatoryValueException($"Mandatory permissions was null! Caller: {caller}"); }

                return null;
            }

            return parsedPermission switch
            {
                PossibleValueWritePermission.Customer => Permission.Customer,
                PossibleValueWritePermission.Expert => Permission.Expert,
                PossibleValueWritePermission.Service => Permission.Service,
                PossibleValueWritePermission.Developer => Permission.Developer,
                PossibleValueWritePermission.None => Permission.None,
                PossibleValueWritePermission.INVALID => Permission.None,
                _ => throw new ArgumentOutOfRangeException(nameof(parsedPermission))
            };
        }


        /// <summary>
        /// Template read permissions map one to one onto the five listed permissions. Any other
        /// value throws ArgumentOutOfRangeException.
        /// </summary>
        private static Permission ConvertPermission(ReadPermission readPermission)
        {
            switch (readPermission)
            {
                case ReadPermission.Customer: return Permission.Customer;
                case ReadPermission.Service: return Permission.Service;
                case ReadPermission.Developer: return Permission.Developer;
                case ReadPermission.Expert: return Permission.Expert;
                case ReadPermission.None: return Permission.None;
                default: throw new ArgumentOutOfRangeException(nameof(readPermission), readPermission, $"Mapping for permission '{readPermission}' not implemented!");
            }
        }

        /// <summary>
        /// The same one-to-one mapping for write permissions, with the same exception for unlisted
        /// values.
        /// </summary>
        private static Permission ConvertPermission(WritePermission writePermission)
        {
            switch (writePermission)
            {
                case WritePermission.Customer: return Permission.Customer;
                case WritePermission.Service: return Permission.Service;
                case WritePermission.Developer: return Permission.Developer;
                case WritePermission.Expert: return Permission.Expert;
                case WritePermission.None: return Permission.None;
                default: throw new ArgumentOutOfRangeException(nameof(writePermission), writePermission, $"Mapping for permission '{writePermission}' not implemented!");
            }
        }

        /// <summary>
        /// Returns null when the property is absent, so callers can substitute an empty sequence. A
        /// non-array value throws inside the try and is caught by the general catch, so every
        /// failure surfaces as 'Failed to convert JArray to submenu array' with the first exception
        /// as inner exception.
        /// </summary>
        private static Submenu[] GrabSubmenus(IDictionary<string, object> additionalProperties, string name, bool isMandatory, [CallerMemberName] string caller = null)
        {
            var toParse = AbstractTemplateParser.GrabValue(additionalProperties, name, isMandatory, caller);
            if (toParse == null) { return null; }

            try
            {

                var submenuDtos = (toParse as JArray)?.ToObject<Submenu[]>();
                if (submenuDtos == null) { throw new TemplateParserException($"Submenu array was of unexpected type '{toParse.GetType().Name}' Caller: {caller}"); }
                return submenuDtos;
            }
            catch (Exception ex)
            {
                throw new TemplateParserException($"Failed to convert JArray to submenu array. Caller: {caller}", ex);
            }

        }

        /// <summary>
        /// Works like GrabSubmenus, but for the value references of a menu, including the
        /// rewrapping of the type error.
        /// </summary>
        private static ValueRefMenu[] GrabValueRefMenus(IDictionary<string, object> additionalProperties, string name, bool isMandatory, [CallerMemberName] string caller = null)
        {
            var toParse = AbstractTemplateParser.GrabValue(additionalProperties, name, isMandatory, caller);
            if (toParse == null) { return null; }

            try
            {
                var valueRefMenuDtos = (toParse as JArray)?.ToObject<ValueRefMenu[]>();
                if (valueRefMenuDtos == null) { throw new TemplateParserException($"Value ref menu array was of unexpected type '{toParse.GetType().Name}' Caller: {caller}"); }
                return valueRefMenuDtos;
            }
            catch (Exception ex)
            {
                throw new TemplateParserException($"Failed to convert JArray to value ref menu array. Caller: {caller}", ex);
            }
        }

        #endregion

        #region Summaries & Reporting

        /// <summary>
        /// Pads each label to 35 characters, left-aligned, so the colons line up; for example '-
        /// Count of parsed values' plus padding, then ': 8/10'. The parsed/total line is always
        /// written, and the other lines appear only when their counter is nonzero.
        /// </summary>
        private static string GetParseInitialValuesSummary(int facilityValuesCounter,
                                                           int parsedValuesCounter,
                                                           int mandatoryValueViolationCounter,
                                                           int duplicateValueIdCounter,
                                                           int parserExceptionCounter,
                                                           int otherExceptionCounter)
        {
            var summaryBuilder = new StringBuilder();
            summaryBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}/{2}", "- Count of parsed values", parsedValuesCounter, facilityValuesCounter)
                          .AppendLine();

            if (mandatoryValueViolationCounter != 0)
            {
                summaryBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Mandatory value violations", mandatoryValueViolationCounter)
                              .AppendLine();
            }

            if (duplicateValueIdCounter != 0)
            {
                summaryBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Found duplicate value IDs", duplicateValueIdCounter)
                              .AppendLine();
            }

            if (parserExceptionCounter != 0)
            {
                summaryBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Count of parser exceptions", parserExceptionCounter)
                              .AppendLine();
            }

            if (otherExceptionCounter != 0)
            {
                summaryBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Count of other exceptions", otherExceptionCounter)
                              .AppendLine();
            }

            return summaryBuilder.ToString();
        }

        /// <summary>
        /// Same layout as the value summary, with two ratio lines, one for components and one for
        /// value metadata. Missing initial value IDs follow as a count and then one line per ID,
        /// indented by 35 spaces and marked with '&gt;'.
        /// </summary>
        private static string GetParseComponentsSummary(int componentsCounter,
                                                        int parsedComponentsCounter,
                                                        int mandatoryValueViolationCounter,
                                                        int valueMetadataCounter,
                                                        int parsedValueMetadataCounter,
                                                        int duplicateValueIdCounter,
                                                        int parserExceptionCounter,
                                                        int otherExceptionCounter,
                                                        IList<string> missingInitialValueIds)
        {
            var summaryBuilder = new StringBuilder();
            summaryBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}/{2}", "- Count of parsed components", parsedComponentsCounter, componentsCounter)
                          .AppendLine();

            summaryBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}/{2}", "- Count of parsed value metadata", parsedValueMetadataCounter, valueMetadataCounter)
                          .AppendLine();

            if (mandatoryValueViolationCounter != 0)
            {
                summaryBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Mandatory value violations", mandatoryValueViolationCounter)
                              .AppendLine();
            }

            if (duplicateValueIdCounter != 0)
            {
                summaryBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Found duplicate value IDs", duplicateValueIdCounter)
                              .AppendLine();
            }

            if (parserExceptionCounter != 0)
            {
                summaryBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Count of parser exceptions", parserExceptionCounter)
                              .AppendLine();
            }

            if (otherExceptionCounter != 0)
            {
                summaryBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Count of other exceptions", otherExceptionCounter)
                              .AppendLine();
            }

            if (missingInitialValueIds != null && missingInitialValueIds.Count > 0)
            {
                // The second AppendLine leaves a blank line between the count and the list of IDs.
                summaryBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1} (not found or parsing failed)", "- Missing initial value IDs", missingInitialValueIds.Count)
                              .AppendLine().AppendLine();
                foreach (var id in missingInitialValueIds)
                {
                    summaryBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}> {1}", "", id).AppendLine();
                }
            }

            return summaryBuilder.ToString();
        }

        #endregion
        #endregion
        #endregion
    }
}
