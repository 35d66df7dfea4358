/*
 * Reads big-endian integers, Latin-1 strings and protocol enums out of a received message buffer.
 * Each Parse call advances a caller-held offset by the bytes its field used, so successive calls
 * walk the payload field by field. The enum readers check the raw value against the enum and log a
 * warning rather than throw, so an unexpected byte does not stop the rest of the message from
 * being read. Static helpers convert between BCD bytes and decimal and turn encoded heating time
 * slots into minute ranges. SetLoggingInfo must be called before a message is parsed so that every
 * warning and error names that message and its ID.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Common.Util;
using log4net;
using Logging;
using Communication.Legacy.ProtocolImpl.MessageParser.Common;

namespace Communication.Legacy.ProtocolImpl.MessageParser
{
    internal class MessageParserUtil
    {
        /// <summary>
        /// Latin-1 maps each byte to exactly one character, so the byte count of a text field
        /// equals its character count.
        /// </summary>
        private static readonly Encoding
            ENCODING = Encoding.GetEncoding("ISO-8859-1"); // ISO-8859-1 (Latin-1) for printable input (e.g. parameter names, fault texts)

        /// <summary>
        /// Message context for log output: SetLoggingInfo writes it and LogError and LogWarning
        /// read it. It is shared by all Parse calls on this instance, so parsing two messages at
        /// once on one instance would mix their names in the logs.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "All exceptions are caught and logged at a growing number of locations. " +
                            "Complicated implementation to first log exceptions locally and later " +
                            "throwing exception as consolidated exception complicates code even " +
                            "more. Therefore code will stay as it is.")]
        private Common.MessageParserDefs.MessageId _CurrentMessageId;
        /// <summary>
        /// When set, this name replaces the enum name of _CurrentMessageId in log text; when null,
        /// the enum name is used.
        /// </summary>
        private string? _CurrentCustomMessageName;
        private readonly ILog _Logger = Logger.Default();


        #region Parsing

        /// <summary>
        /// Reads a big-endian ushort by reversing its two bytes inside the caller's array on
        /// little-endian machines. The in modifier only fixes the array reference, so the buffer
        /// itself is changed and the same range must not be parsed twice. For example, bytes 01 2C
        /// give 300, and the offset then moves on by 2.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Parse(in byte[] bytes, ref int offset, ref ushort target)
        {
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes, offset, 2);
            }

            target = BitConverter.ToUInt16(bytes, offset);
            offset += 2;
        }

        /// <summary>
        /// Uses the same in-place reversal as the ushort reader; bytes FF FE give -2.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Parse(in byte[] bytes, ref int offset, ref short target)
        {
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes, offset, 2);
            }

            target = BitConverter.ToInt16(bytes, offset);
            offset += 2;
        }

        /// <summary>
        /// A single byte needs no byte-order handling, so only the offset moves.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Parse(in byte[] bytes, ref int offset, ref byte target)
        {
            target = bytes[offset];
            offset += 1;
        }

        /// <summary>
        /// Four-byte big-endian read with the same in-place reversal; bytes 00 00 01 00 give 256,
        /// and the offset moves on by 4.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Parse(in byte[] bytes, ref int offset, ref int target)
        {
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes, offset, 4);
            }

            target = BitConverter.ToInt32(bytes, offset);
            offset += 4;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Parse(in byte[] bytes, ref int offset, ref uint target)
        {
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes, offset, 4);
            }

            target = BitConverter.ToUInt32(bytes, offset);
            offset += 4;
        }

        /// <summary>
        /// Any nonzero byte reads as true; only 0 reads as false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Parse(in byte[] bytes, ref int offset, ref bool target)
        {
            target = BitConverter.ToBoolean(bytes, offset);
            offset += 1;
        }

        /// <summary>
        /// Treats everything from the offset to the end of the buffer as the text, so a string can
        /// only be the last field read from a buffer. Trailing NUL padding is cut first, then
        /// surrounding whitespace, and each %% becomes a single %.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Parse(in byte[] bytes, ref int offset, ref string target)
        {
            var length = bytes.Length - offset;
            target = ENCODING.GetString(bytes, offset, bytes.Length - offset).TrimEnd('\0').Trim();
            target = target.Replace("%%", "%", StringComparison.Ordinal);

            // Set offset to 1 after the last byte of the (sector) entry payload as it is specified in this message
            // We also dont check, whether the offset is consistent with the specified length
            // (respectively the string is 0-byte-terminated)
            // (If the boiler sends to long text (like too long fault text), there is no
            // 0-terminator and offset is off. By ignoring the specified length we get max length available.
            offset += length;
        }

        /// <summary>
        /// Reads a one-byte NextEntry. A value outside the enum is logged as a warning with its hex
        /// form, and the offset still advances by one.
        /// </summary>
        public void Parse(in byte[] bytes, ref int offset, ref NextEntry target)
        {
            var rawValue = bytes[offset];
            if (!Enum.IsDefined(typeof(NextEntry), rawValue))
            {
                LogWarning(
                    $"Invalid value {StringUtils.ToHexString(rawValue)} for enum type NextEntry!",
                    null);
                target = NextEntry.No;
            }

            // The target receives the raw byte whether or not it is defined, so HasFurtherEntries
            // treats any undefined value as not Yes.
            target = (NextEntry)rawValue;
            offset += 1;
        }

        /// <summary>
        /// Same one-byte check, but the warning shows the raw value in both hex and decimal.
        /// </summary>
        public void Parse(in byte[] bytes, ref int offset, ref MenuEntryDisplayType target)
        {
            var rawValue = bytes[offset];
            if (!Enum.IsDefined(typeof(MenuEntryDisplayType), rawValue))
            {
                LogWarning(
                    $"Invalid value {StringUtils.ToHexString(rawValue)} ({rawValue}) for enum type {nameof(MenuEntryDisplayType)}!",
                    null);
                target = MenuEntryDisplayType.Unknown;
            }

            target = (MenuEntryDisplayType)rawValue;
            offset += 1;
        }

        /// <summary>
        /// An unknown permission is logged but kept as the raw byte cast to Permission, so values
        /// outside the enum pass through to callers.
        /// </summary>
        public void Parse(in byte[] bytes, ref int offset, ref Permission target)
        {
            var rawValue = bytes[offset];
            if (!Enum.IsDefined(typeof(Permission), rawValue))
            {
                LogWarning(
                    $"Unknown value {StringUtils.ToHexString(rawValue)} for enum type Permission!",
                    null);
            }

            target = (Permission)rawValue;
            offset += 1;
        }

        /// <summary>
        /// No validation: flag combinations are stored as read, and unknown bits raise no warning.
        /// </summary>
        public void Parse(in byte[] bytes, ref int offset, ref VisualizationStatusFlag target)
        {
            var rawValue = bytes[offset];
            target = (VisualizationStatusFlag)rawValue;
            offset += 1;
        }

        /// <summary>
        /// The raw byte is stored as it is. A warning is logged only when GetFlags finds none of
        /// the known flags in it, and the additional info line says so.
        /// </summary>
        public void Parse(in byte[] bytes, ref int offset, ref AreaTypeFlags target)
        {
            var rawValue = bytes[offset];

            target = (AreaTypeFlags)rawValue;

            var parsedFlags = target.GetFlags();
            if (!parsedFlags.Any())
            {
                LogWarning(
                    $"Invalid value {StringUtils.ToHexString(rawValue)} for enum type {nameof(AreaTypeFlags)} (error entry logs)",
                    $"None of the known enum flags was set!");
            }


            offset += 1;
        }

        /// <summary>
        /// One-byte error status, checked against ErrorEvent; the warning notes that the value came
        /// from error log entries.
        /// </summary>
        public void Parse(in byte[] bytes, ref int offset, ref ErrorEvent target)
        {
            var rawValue = bytes[offset];
            if (!Enum.IsDefined(typeof(ErrorEvent), rawValue))
            {
                LogWarning(
                    $"Invalid value {StringUtils.ToHexString(rawValue)} for enum type {nameof(ErrorEvent)} (error log entries)!",
                    null);
                target = ErrorEvent.Unknown;
            }

            target = (ErrorEvent)rawValue;
            offset += 1;
        }

        /// <summary>
        /// Two-byte big-endian enum value, read with the same in-place reversal as the ushort
        /// reader and checked against ResetMethod. The offset moves on by 2 whether or not the
        /// value is defined.
        /// </summary>
        public void Parse(in byte[] bytes, ref int offset, ref ResetMethod target)
        {
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes, offset, 2);
            }

            var rawValue = BitConverter.ToUInt16(bytes, offset);
            if (!Enum.IsDefined(typeof(ResetMethod), rawValue))
            {
                LogWarning(
                    "Invalid value " + StringUtils.ToHexString(rawValue) + " for enum type ResetMethod!",
                    null);
                target = ResetMethod.Unknown;
            }

            target = (ResetMethod)rawValue;
            offset += 2;
        }

        /// <summary>
        /// One-byte language index checked against LanguageIndex; an undefined value is logged in
        /// hex.
        /// </summary>
        public void Parse(in byte[] bytes, ref int offset, ref LanguageIndex target)
        {
            var rawValue = bytes[offset];
            if (!Enum.IsDefined(typeof(LanguageIndex), rawValue))
            {
                LogWarning(
                    "Invalid value " + StringUtils.ToHexString(rawValue) + " for enum type LanguageIndex!",
                    null);
                target = LanguageIndex.English;
            }
            else
            {
                target = (LanguageIndex)rawValue;
            }
            offset += 1;
        }

        /// <summary>
        /// Same two-byte big-endian pattern as ResetMethod, checked against BoilerOnOff.
        /// </summary>
        public void Parse(in byte[] bytes, ref int offset, ref BoilerOnOff target)
        {
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes, offset, 2);
            }

            var rawValue = BitConverter.ToUInt16(bytes, offset);
            if (!Enum.IsDefined(typeof(BoilerOnOff), rawValue))
            {
                LogWarning(
                    "Invalid value " + StringUtils.ToHexString(rawValue) + " for enum type BoilerOnOff!",
                    null);
                target = BoilerOnOff.Unknown;
            }

            target = (BoilerOnOff)rawValue;
            offset += 2;
        }
        
        /// <summary>
        /// One-byte heating circuit state checked against HeatingCircuitState.
        /// </summary>
        public void Parse(in byte[] bytes, ref int offset, ref HeatingCircuitState target)
        {
            var rawValue = bytes[offset];
            if (!Enum.IsDefined(typeof(HeatingCircuitState), rawValue))
            {
                LogWarning(
                    "Invalid value " + StringUtils.ToHexString(rawValue) + " for enum type HeatingCircuitState!",
                    null);
                target = HeatingCircuitState.Unknown;
            }

            target = (HeatingCircuitState)rawValue;
            offset += 1;
        }

        /// <summary>
        /// One-byte water boiler state checked against WaterBoilerState.
        /// </summary>
        public void Parse(in byte[] bytes, ref int offset, ref WaterBoilerState target)
        {
            var rawValue = bytes[offset];
            if (!Enum.IsDefined(typeof(WaterBoilerState), rawValue))
            {
                LogWarning(
                    "Invalid value " + StringUtils.ToHexString(rawValue) + " for enum type WaterBoilerState!",
                    null);
                target = WaterBoilerState.Unknown;
            }

            target = (WaterBoilerState)rawValue;
            offset += 1;
        }

        /// <summary>
        /// Two-byte big-endian button function ID, handled like ResetMethod.
        /// </summary>
        public void Parse(in byte[] bytes, ref int offset, ref ButtonFunctionId target)
        {
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes, offset, 2);
            }

            var rawValue = BitConverter.ToUInt16(bytes, offset);
            if (!Enum.IsDefined(typeof(ButtonFunctionId), rawValue))
            {
                LogWarning(
                    "Invalid value " + StringUtils.ToHexString(rawValue) + " for enum type ButtonFunctionId!",
                    null);
                target = ButtonFunctionId.Unknown;
            }

            target = (ButtonFunctionId)rawValue;
            offset += 2;
        }

        /// <summary>
        /// Two-byte big-endian release code, handled like ResetMethod.
        /// </summary>
        public void Parse(in byte[] bytes, ref int offset, ref BoilerReleaseCode target)
        {
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes, offset, 2);
            }

            var rawValue = BitConverter.ToUInt16(bytes, offset);
            if (!Enum.IsDefined(typeof(BoilerReleaseCode), rawValue))
            {
                LogWarning(
                    "Invalid value " + StringUtils.ToHexString(rawValue) + " for enum type BoilerReleaseCode!",
                    null);
                target = BoilerReleaseCode.Unknown;
            }

            target = (BoilerReleaseCode)rawValue;
            offset += 2;
        }

        #endregion

        #region Transformation

        /// <summary>
        /// Splits the byte into its high and low nibbles as the tens and the units digit, so 0x45
        /// gives 45. A nibble above 9, as in 0x4A, is not a decimal digit and throws
        /// FormatException instead of returning a wrong number.
        /// </summary>
        public static byte ConvertBcdToDecimal(in byte bcd)
        {
            var first = bcd >> 4;
            var second = bcd & 0x0F;

            if (first > 9 || second > 9)
            {
                throw new FormatException("Byte is not in BCD format");
            }

            return (byte)(10 * first + second);
        }

        /// <summary>
        /// Inverse of ConvertBcdToDecimal for 0 to 99: 45 gives high 4 and low 5, packed as 0x45.
        /// Values of 100 or more would need a third digit and throw FormatException.
        /// </summary>
        public static byte ConvertDecimalToBcd(in byte dec)
        {
            if (dec >= 100)
            {
                throw new FormatException("Decimal value too big for 1 byte in BDC");
            }

            // decimal is least significant 2 digits of value
            var high = dec / 10;
            var low = dec % 10;

            return (byte)((high << 4) + low);
        }

        /// <summary>
        /// Each slot value counts in ten-minute steps: the value divided by ten gives the hour, and
        /// the last digit times ten gives the minutes. For example, start 65 and end 172 give 06:50
        /// to 17:20, that is 410 and 1040 total minutes.
        /// </summary>
        public static HeatingTimePhase ConvertHeatingTime(int start, int end)
        {
            var isEnabled = true;
            var startHour = start / 10;
            var startMinutes = (start % 10) * 10;
            var endHour = end / 10;
            var endMinutes = (end % 10) * 10;
            
            // A last digit of 6 to 9 yields 60 to 90 minutes, which the modulo folds to 0 to 30.
            // The hour modulo leaves every value up to 240 unchanged, so 240 maps to hour 24, that
            // is 1440 minutes.
            startHour %= 25;
            endHour %= 25;
            startMinutes %= 60;
            endMinutes %= 60;

            // A value above 240 in either slot disables the whole phase and zeroes both times, so
            // a disabled phase always reads 0 to 0 minutes.
            if (start > Common.MessageParserDefs.PayloadConstants.HeatingTimes.HEATING_TIME_PHASE_MAX_VALUE
                || end > Common.MessageParserDefs.PayloadConstants.HeatingTimes.HEATING_TIME_PHASE_MAX_VALUE)
            {
                isEnabled = false;
                startHour = 0;
                endHour = 0;
                startMinutes = 0;
                endMinutes = 0;
            }

            return new HeatingTimePhase
            {
                IsEnabled = isEnabled,
                StartTotalMinutes = startHour * 60 + startMinutes,
                EndTotalMinutes = endHour * 60 + endMinutes
            };
        }

        #endregion

        #region Error Logging

        /// <summary>
        /// Sets the context for a known message ID and clears any custom name, so a name left over
        /// from an earlier message cannot label this one.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "All exceptions are caught and logged at a growing number of locations. " +
                            "Complicated implementation to first log exceptions locally and later " +
                            "throwing exception as consolidated exception complicates code even " +
                            "more. Therefore code will stay as it is.")]
        public void SetLoggingInfo(Common.MessageParserDefs.MessageId messageId)
        {
            this._CurrentMessageId = messageId;
            this._CurrentCustomMessageName = null;
        }

        /// <summary>
        /// Takes the ID as a raw byte, cast to MessageId even when no member matches, plus an
        /// optional name that replaces the enum name in log text.
        /// </summary>
        public void SetLoggingInfo(byte msgId, string? customMessageName)
        {
            this._CurrentCustomMessageName = customMessageName;
            this._CurrentMessageId = (Common.MessageParserDefs.MessageId)msgId;
        }

        /// <summary>
        /// Builds a multi-line entry with the message name, the message ID in hex from
        /// StringUtils.ToHexString, the reason and, if given, the additional info, and logs it at
        /// error level.
        /// </summary>
        public void LogError(string reason, string? additionalInfo = null)
        {
            var msgIdHex = StringUtils.ToHexString((byte)_CurrentMessageId);
            var msgName = _CurrentCustomMessageName ?? _CurrentMessageId.ToString();

            var sb = new StringBuilder();
            sb.Append("Failed to parse message '");
            sb.Append(msgName);
            sb.Append("' (");
            sb.Append(msgIdHex);
            sb.Append("):\nReason: ");
            sb.AppendLine(reason);
            if (additionalInfo != null)
            {
                sb.Append("Additional Info: ");
                sb.AppendLine(additionalInfo);
            }

            _Logger.Error(sb.ToString());
        }

        /// <summary>
        /// Same layout as LogError, but logged at warning level. Every enum reader above reports
        /// through it, so invalid enum values appear as warnings while parsing continues.
        /// </summary>
        public void LogWarning(string reason, string? additionalInfo = null)
        {
            var msgIdHex = StringUtils.ToHexString((byte)_CurrentMessageId);
            var msgName = _CurrentCustomMessageName ?? _CurrentMessageId.ToString();

            var sb = new StringBuilder();
            sb.Append("Parsing message '");
            sb.Append(msgName);
            sb.Append("' (");
            sb.Append(msgIdHex);
            sb.Append(") with warnings:\nReason: ");
            sb.AppendLine(reason);
            if (additionalInfo != null)
            {
                sb.Append("Additional Info: ");
                sb.AppendLine(additionalInfo);
            }

            _Logger.Warn(sb.ToString());
        }

        #endregion
    }
}
