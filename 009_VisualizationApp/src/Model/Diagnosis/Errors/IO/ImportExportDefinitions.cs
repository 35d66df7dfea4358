/*
 * Defines the column names and formats of error log files and converts the entry type, state and
 * scope enums to and from text labels. The ToString overloads produce only the current labels and
 * throw for an enum value that has no mapping. The FromString methods trim the input, compare it
 * case-insensitively and also accept a set of alternative labels for several values. Any unmatched
 * text, including null, is logged as an error and becomes Unknown. Because every label that
 * ToString produces is matched by its FromString counterpart, values survive a write and read
 * round trip.
 */
using System;
using Logging;

namespace Visualization.App.Model.Diagnosis.Errors.IO
{
    /// <summary>
    /// Holds no state; every member is a constant or a pure mapping apart from error logging.
    /// </summary>
    internal static class ImportExportDefinitions
    {
        /// <summary>
        /// The importer reads fields by position in this order, not by these names.
        /// </summary>
        public const string HEADER_COLUMN_TIMESTAMP = "Timestamp";
        public const string HEADER_COLUMN_ERROR_CODE = "Code";
        public const string HEADER_COLUMN_TYPE = "Type";
        public const string HEADER_COLUMN_STATE = "State";
        public const string HEADER_COLUMN_SCOPE = "Scope";
        public const string HEADER_COLUMN_MESSAGE = "Message";

        /// <summary>
        /// Day, month and four-digit year, then 24-hour time; the importer parses it with the
        /// invariant culture.
        /// </summary>
        public const string TIMESTAMP_FORMAT = "dd.MM.yyyy HH:mm:ss";
        /// <summary>
        /// The standard D3 format pads to at least three digits: code 7 formats as "007", while
        /// 1234 stays "1234".
        /// </summary>
        public const string ERROR_CODE_FORMAT = "D3";

        /// <summary>
        /// Labels produced by ToString; matching ignores case, so "warning" and "WARNING" both map
        /// to Warning.
        /// </summary>
        private const string TYPE_INFO = "Info";
        private const string TYPE_WARNING = "Warning";
        private const string TYPE_ERROR = "Error";
        private const string TYPE_ALERT = "Alert";
        private const string TYPE_UNKNOWN = "Unknown";

        /// <summary>
        /// Alternative labels accepted by the FromString methods only; no ToString overload returns
        /// them.
        /// </summary>
        private const string TYPE_WARNING_LEGACY_1 = "Warnung";
        private const string TYPE_ERROR_LEGACY_1 = "Fehler";
        private const string TYPE_ALERT_LEGACY_1 = "Alarm";

        private const string STATE_PRESENT = "Present";
        private const string STATE_SOLVED = "Solved";
        private const string STATE_ACKNOWLEDGED = "Acknowledged";
        private const string STATE_DELETED = "Deleted";
        private const string STATE_UNKNOWN = "Unknown";

        private const string STATE_PRESENT_LEGACY_1 = "Gekommen";
        private const string STATE_PRESENT_LEGACY_2 = "Appeared";


        private const string STATE_SOLVED_LEGACY_1 = "Gegangen";
        private const string STATE_SOLVED_LEGACY_2 = "Cleared";

        private const string STATE_ACKNOWLEDGED_LEGACY_1 = "Quittiert";
        /// <summary>
        /// Matched together with its trailing period, ignoring case only.
        /// </summary>
        private const string STATE_ACKNOWLEDGED_LEGACY_2 = "ACKNOWLE.";
        private const string STATE_ACKNOWLEDGED_LEGACY_3 = STATE_ACKNOWLEDGED;

        private const string SCOPE_BOILER = "Boiler";
        private const string SCOPE_DELIVERY = "Delivery";
        private const string SCOPE_ENVIRONMENT = "Environment";
        private const string SCOPE_HYDRAULICS = "Hydraulics";
        private const string SCOPE_MODULES = "Modules";
        private const string SCOPE_UNKNOWN = "Unknown";

        private const string SCOPE_BOILER_LEGACY_1 = "Kessel";
        private const string SCOPE_DELIVERY_LEGACY_1 = "Austragung";
        private const string SCOPE_ENVIRONMENT_LEGACY_1 = "Umfeld";
        /// <summary>
        /// A two-word label that must match whole, apart from case and surrounding whitespace.
        /// </summary>
        private const string SCOPE_ENVIRONMENT_LEGACY_2 = "Heating System";

        /// <summary>
        /// Throws ArgumentOutOfRangeException for values outside the listed cases, such as an
        /// integer cast to the enum; the other two overloads behave the same way.
        /// </summary>
        public static string ToString(ErrorEntryType type)
        {
            switch (type)
            {
                case ErrorEntryType.Unknown: return TYPE_UNKNOWN;
                case ErrorEntryType.Info: return TYPE_INFO;
                case ErrorEntryType.Warning: return TYPE_WARNING;
                case ErrorEntryType.Error: return TYPE_ERROR;
                case ErrorEntryType.Alert: return TYPE_ALERT;

                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type,
                        $"Mapping for value '{type}' not implemented!");
            }
        }

        /// <summary>
        /// Trims first, so " Fehler " maps to Error; null becomes empty text and falls through to
        /// the error log. The checks run in the order Unknown, Info, Warning, Error, Alert.
        /// </summary>
        public static ErrorEntryType TypeFromString(string typeString)
        {
            var t = typeString?.Trim() ?? string.Empty;
            if (t != null)
            {
                // Unknown is tested first, so the literal label returns without reaching the error
                // log below.
                if (t.Equals(TYPE_UNKNOWN, StringComparison.OrdinalIgnoreCase)) return ErrorEntryType.Unknown;

                if (t.Equals(TYPE_INFO, StringComparison.OrdinalIgnoreCase)) return ErrorEntryType.Info;

                if (t.Equals(TYPE_WARNING, StringComparison.OrdinalIgnoreCase) ||
                    t.Equals(TYPE_WARNING_LEGACY_1, StringComparison.OrdinalIgnoreCase)) return ErrorEntryType.Warning;

                if (t.Equals(TYPE_ERROR, StringComparison.OrdinalIgnoreCase) ||
                    t.Equals(TYPE_ERROR_LEGACY_1, StringComparison.OrdinalIgnoreCase)) return ErrorEntryType.Error;

                if (t.Equals(TYPE_ALERT, StringComparison.OrdinalIgnoreCase) ||
                    t.Equals(TYPE_ALERT_LEGACY_1, StringComparison.OrdinalIgnoreCase)) return ErrorEntryType.Alert;
            }

            // Unmatched text logs the original untrimmed value and returns Unknown, the same
            // result as the label "Unknown" but with an error logged.
            Logger.Default()
                .Error("[ImportExportDefinitions.TypeFromString] Unknown error entry type value '" + typeString + "'");
            return ErrorEntryType.Unknown;
        }

        /// <summary>
        /// Deleted has a label here and in StateFromString, so it survives a round trip like the
        /// other states.
        /// </summary>
        public static string ToString(ErrorEntryState state)
        {
            switch (state)
            {
                case ErrorEntryState.Unknown: return STATE_UNKNOWN;
                case ErrorEntryState.Present: return STATE_PRESENT;
                case ErrorEntryState.Solved: return STATE_SOLVED;
                case ErrorEntryState.Acknowledged: return STATE_ACKNOWLEDGED;
                case ErrorEntryState.Deleted: return STATE_DELETED;

                default:
                    throw new ArgumentOutOfRangeException(nameof(state), state,
                        $"Mapping for value '{state}' not implemented!");
            }
        }

        /// <summary>
        /// Present, Solved and Acknowledged accept alternative labels besides their own, while
        /// Deleted and Unknown accept only their own; for example, "Cleared" gives Solved.
        /// </summary>
        public static ErrorEntryState StateFromString(string stateString)
        {
            var t = stateString?.Trim() ?? string.Empty;
            if (t != null)
            {
                if (t.Equals(STATE_UNKNOWN, StringComparison.OrdinalIgnoreCase)) return ErrorEntryState.Unknown;

                if (t.Equals(STATE_PRESENT, StringComparison.OrdinalIgnoreCase) ||
                    t.Equals(STATE_PRESENT_LEGACY_1, StringComparison.OrdinalIgnoreCase) ||
                    t.Equals(STATE_PRESENT_LEGACY_2, StringComparison.OrdinalIgnoreCase))
                {
                    return ErrorEntryState.Present;
                }

                if (t.Equals(STATE_SOLVED, StringComparison.OrdinalIgnoreCase) ||
                    t.Equals(STATE_SOLVED_LEGACY_1, StringComparison.OrdinalIgnoreCase) ||
                    t.Equals(STATE_SOLVED_LEGACY_2, StringComparison.OrdinalIgnoreCase))
                {
                    return ErrorEntryState.Solved;
                }

                if (t.Equals(STATE_ACKNOWLEDGED, StringComparison.OrdinalIgnoreCase) ||
                    t.Equals(STATE_ACKNOWLEDGED_LEGACY_1, StringComparison.OrdinalIgnoreCase) ||
                    t.Equals(STATE_ACKNOWLEDGED_LEGACY_2, StringComparison.OrdinalIgnoreCase) ||
                    t.Equals(STATE_ACKNOWLEDGED_LEGACY_3, StringComparison.OrdinalIgnoreCase))
                {
                    return ErrorEntryState.Acknowledged;
                }

                if (t.Equals(STATE_DELETED, StringComparison.OrdinalIgnoreCase)) return ErrorEntryState.Deleted;
            }

            Logger.Default()
                .Error("[ImportExportDefinitions.StateFromString] Unknown error entry state value '" + stateString +
                       "'");

            return ErrorEntryState.Unknown;
        }

        /// <summary>
        /// Reverse of ScopeFromString for the current labels only, so a scope converted to text
        /// here always maps back to the same value.
        /// </summary>
        public static string ToString(ErrorEntryScope scope)
        {
            switch (scope)
            {
                case ErrorEntryScope.Unknown: return SCOPE_UNKNOWN;
                case ErrorEntryScope.Boiler: return SCOPE_BOILER;
                case ErrorEntryScope.Delivery: return SCOPE_DELIVERY;
                case ErrorEntryScope.Environment: return SCOPE_ENVIRONMENT;
                case ErrorEntryScope.Hydraulics: return SCOPE_HYDRAULICS;
                case ErrorEntryScope.Modules: return SCOPE_MODULES;

                default:
                    throw new ArgumentOutOfRangeException(nameof(scope), scope,
                        $"Mapping for value '{scope}' not implemented!");
            }
        }

        /// <summary>
        /// Environment accepts two alternative labels and Boiler and Delivery one each, while
        /// Hydraulics, Modules and Unknown accept none; for example, "Heating System" gives
        /// Environment.
        /// </summary>
        public static ErrorEntryScope ScopeFromString(string scopeString)
        {
            var t = scopeString?.Trim() ?? string.Empty;
            if (t != null)
            {
                if (t.Equals(SCOPE_UNKNOWN, StringComparison.OrdinalIgnoreCase)) return ErrorEntryScope.Unknown;

                if (t.Equals(SCOPE_BOILER, StringComparison.OrdinalIgnoreCase) ||
                    t.Equals(SCOPE_BOILER_LEGACY_1, StringComparison.OrdinalIgnoreCase)) return ErrorEntryScope.Boiler;

                if (t.Equals(SCOPE_DELIVERY, StringComparison.OrdinalIgnoreCase) ||
                    t.Equals(SCOPE_DELIVERY_LEGACY_1, StringComparison.OrdinalIgnoreCase)) return ErrorEntryScope.Delivery;

                if (t.Equals(SCOPE_ENVIRONMENT, StringComparison.OrdinalIgnoreCase) ||
                    t.Equals(SCOPE_ENVIRONMENT_LEGACY_1, StringComparison.OrdinalIgnoreCase) ||
                    t.Equals(SCOPE_ENVIRONMENT_LEGACY_2, StringComparison.OrdinalIgnoreCase))
                {
                    return ErrorEntryScope.Environment;
                }

                if (t.Equals(SCOPE_HYDRAULICS, StringComparison.OrdinalIgnoreCase)) return ErrorEntryScope.Hydraulics;

                if (t.Equals(SCOPE_MODULES, StringComparison.OrdinalIgnoreCase)) return ErrorEntryScope.Modules;
            }

            Logger.Default()
                .Error("[ImportExportDefinitions.ScopeFromString] Unknown error entry scope value '" + scopeString +
                       "'");
            return ErrorEntryScope.Unknown;
        }
    }
}
