/*
 * Turns typed requests into complete legacy protocol frames, returned as byte lists. Each public
 * Build overload writes its request fields into a payload list in a fixed order through
 * MessageBuilderUtil, then passes that list and a command id to BuildFullMessage. BuildFullMessage
 * checks through the derived class that the command is supported and rejects payloads longer than
 * MAX_DATA_LEN. It then adds the start bytes, mode, length and command byte, appends a CRC and
 * escapes control characters. Derived classes supply IsCommandSupported and may override the
 * customer-data builder, and the two settable properties hold per-connection state that the
 * builders read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Communication.Common.Data;
using Communication.Legacy.Util;
using Common.Util;
using log4net;
using Logging;
using Version = Communication.Common.Data.Version;

namespace Communication.Legacy.ProtocolImpl.MessageBuilder.Common
{
    /// <summary>
    /// Base for the per-endpoint frame builders: subclasses decide which commands are allowed, and
    /// this class owns payload layout, framing, checksum and escaping.
    /// </summary>
    internal abstract class AbstractMessageBuilder
    {
        /// <summary>
        /// SafetyCheck asks this before any frame is built, so a command that returns false makes
        /// every Build call that uses it throw InvalidOperationException.
        /// </summary>
        public abstract bool IsCommandSupported(MessageBuilderDefs.CommandId cmd);

        /// <summary>
        /// Starts at Version.ZeroVersion until a caller sets it; in this class it is read only for
        /// the text of the unsupported-command error.
        /// </summary>
        public Version ConnectedBoilerVersion { get; set; } = Version.ZeroVersion;

        /// <summary>
        /// Defaults to true; when set to false, the customer and boiler data frame leaves out the
        /// SAP equipment number and logs a warning instead.
        /// </summary>
        public bool IsSapEquipmentNumberSupported { get; set; } = true;

        /// <summary>
        /// Format the preinitalized command.
        /// </summary>
        /// <param name="command">Command code.</param>
        public IReadOnlyList<byte> Build(MessageBuilderDefs.CommandId command)
        {
            // No payload is passed, so the frame's length byte is 1, counting only the command
            // byte.
            return BuildFullMessage(command);
        }

        public IReadOnlyList<byte> Build(Echo echo)
        {
            // The echo text is encoded by MessageBuilderUtil.EncodeString and sent as the whole
            // payload, with no extra length prefix added here.
            return BuildFullMessage(MessageBuilderDefs.CommandId.Echo, MessageBuilderUtil.EncodeString(echo.Text));
        }

        public IReadOnlyList<byte> BuildNextEntryCommand(MessageBuilderDefs.CommandId command, bool next = true)
        {
            // Payload is a single marker byte: NEXT_ENTRY by default, or SAME_ENTRY when next is
            // false.
            return BuildFullMessage(command, new List<byte>(1) { next ? LegacyProtocolDefinitions.NEXT_ENTRY : LegacyProtocolDefinitions.SAME_ENTRY });
        }

        public IReadOnlyList<byte> Build(HeatingTimeListEntryByIdCall payload)
        {
            // The entry id alone forms the payload; the list capacity of 1 is only a starting size
            // and grows as AppendBytes needs.
            return BuildFullMessage(MessageBuilderDefs.CommandId.GetHeatingTimeById,
                MessageBuilderUtil.AppendBytes(new List<byte>(1), payload.Id));
        }

        public IReadOnlyList<byte> Build(CurrentValuesByIdCall payload)
        {
            // Capacity is sized for REQUEST_ENTRY_BYTE_COUNT bytes per requested entry; an empty
            // IdsAndTypes list yields an empty payload and a frame with length byte 1.
            var payloadAsList = new List<byte>(payload.IdsAndTypes.Count * MessageBuilderDefs.PayloadConstants.CurrentValues.REQUEST_ENTRY_BYTE_COUNT);
            for (var i = 0; i < payload.IdsAndTypes.Count; ++i)
            {
                // Only Item1 of each pair is written; the second tuple element is not sent in the
                // request.
                MessageBuilderUtil.AppendBytes(payloadAsList, payload.IdsAndTypes[i].Item1);
            }

            return BuildFullMessage(MessageBuilderDefs.CommandId.GetCurrentValuesById, payloadAsList);
        }

        public IReadOnlyList<byte> Build(AnalogOutputValuesByIdCall payload)
        {
            // Ids are appended back to back in list order; the capacity of two bytes per id is
            // only a hint for the list.
            var payloadAsList = new List<byte>(payload.Ids.Count * 2);
            for (var i = 0; i < payload.Ids.Count; ++i)
            {
                MessageBuilderUtil.AppendBytes(payloadAsList, payload.Ids[i]);
            }

            return BuildFullMessage(MessageBuilderDefs.CommandId.GetAnalogOutputsById, payloadAsList);
        }

        public IReadOnlyList<byte> Build(DigitalOutputValuesByIdCall payload)
        {
            // Same layout as the other by-id reads: the ids in list order, with nothing between
            // them.
            var payloadAsList = new List<byte>(payload.Ids.Count * MessageBuilderDefs.PayloadConstants.DigitalOutputValues.REQUEST_ENTRY_BYTE_COUNT);
            for (var i = 0; i < payload.Ids.Count; ++i)
            {
                MessageBuilderUtil.AppendBytes(payloadAsList, payload.Ids[i]);
            }

            return BuildFullMessage(MessageBuilderDefs.CommandId.GetDigitalOutputsById, payloadAsList);
        }

        public IReadOnlyList<byte> Build(DigitalInputValuesByIdsCall payload)
        {
            // Ids are written in list order, and the response order is expected to follow from
            // this request order.
            var payloadAsList = new List<byte>(payload.Ids.Count * MessageBuilderDefs.PayloadConstants.DigitalInputValues.REQUEST_ENTRY_BYTE_COUNT);
            for (var i = 0; i < payload.Ids.Count; ++i)
            {
                MessageBuilderUtil.AppendBytes(payloadAsList, payload.Ids[i]);
            }

            return BuildFullMessage(MessageBuilderDefs.CommandId.GetDigitalInputsById, payloadAsList);
        }

        public IReadOnlyList<byte> Build(DigitalManualOperationVariableByIdsCall payload)
        {
            // Same back-to-back id layout as the digital input and output reads, sent under the
            // manual-operation command.
            var payloadAsList = new List<byte>(payload.Ids.Count * MessageBuilderDefs.PayloadConstants.DigitalManualOperationValues.REQUEST_ENTRY_BYTE_COUNT);
            for (var i = 0; i < payload.Ids.Count; ++i)
            {
                MessageBuilderUtil.AppendBytes(payloadAsList, payload.Ids[i]);
            }

            return BuildFullMessage(MessageBuilderDefs.CommandId.GetDigitalManualOperationVariablesById, payloadAsList);
        }

        public IReadOnlyList<byte> Build(SetParameterCall payload)
        {
            // Payload is the parameter id followed by either a numeric value or encoded text,
            // never both.
            var payloadAsList = new List<byte>(4);
            MessageBuilderUtil.AppendBytes(payloadAsList, payload.ParamId);
            // A null StringValue selects the numeric form; any non-null string, even an empty one,
            // is sent as encoded bytes and Value is ignored.
            if (payload.RawValue.StringValue == null)
            {
                MessageBuilderUtil.AppendBytes(payloadAsList, payload.RawValue.Value);
            }
            else
            {
                var stringAsBytes = MessageBuilderUtil.EncodeString(payload.RawValue.StringValue);
                payloadAsList.AddRange(stringAsBytes);
            }

            return BuildFullMessage(MessageBuilderDefs.CommandId.SetParameterValue, payloadAsList);
        }

        public IReadOnlyList<byte> Build(ParameterByIdCall payload)
        {
            var payloadAsList = new List<byte>(2);
            MessageBuilderUtil.AppendBytes(payloadAsList, payload.ParamId);

            return BuildFullMessage(MessageBuilderDefs.CommandId.GetParameterValue, payloadAsList);
        }

        public IReadOnlyList<byte> Build(SetHeatingTimeCall payload)
        {
            var payloadAsList = new List<byte>(12);

            // The heating time entry id comes first, ahead of the eight phase bytes.
            MessageBuilderUtil.AppendBytes(payloadAsList, payload.Id);
            // Each phase is encoded as a start byte and an end byte. These are appended in phase
            // order 1 to 4, start before end.
            MessageBuilderUtil.ConvertFromHeatingTime(payload.Phase1, out var phase1Start, out var phase1End);
            MessageBuilderUtil.ConvertFromHeatingTime(payload.Phase2, out var phase2Start, out var phase2End);
            MessageBuilderUtil.ConvertFromHeatingTime(payload.Phase3, out var phase3Start, out var phase3End);
            MessageBuilderUtil.ConvertFromHeatingTime(payload.Phase4, out var phase4Start, out var phase4End);

            MessageBuilderUtil.AppendBytes(payloadAsList, phase1Start);
            MessageBuilderUtil.AppendBytes(payloadAsList, phase1End);
            MessageBuilderUtil.AppendBytes(payloadAsList, phase2Start);
            MessageBuilderUtil.AppendBytes(payloadAsList, phase2End);
            MessageBuilderUtil.AppendBytes(payloadAsList, phase3Start);
            MessageBuilderUtil.AppendBytes(payloadAsList, phase3End);
            MessageBuilderUtil.AppendBytes(payloadAsList, phase4Start);
            MessageBuilderUtil.AppendBytes(payloadAsList, phase4End);

            return BuildFullMessage(MessageBuilderDefs.CommandId.SetHeatingTime, payloadAsList);
        }

        public IReadOnlyList<byte> Build(SetBoilerConfigurationCall payload)
        {
            // Fields go out in a fixed order: group, code, then the option set value and the
            // option clear value; the receiver reads them by position.
            var payloadAsList = new List<byte>(13);

            MessageBuilderUtil.AppendBytes(payloadAsList, payload.ConfigurationGroup);
            MessageBuilderUtil.AppendBytes(payloadAsList, payload.ConfigurationCode);
            MessageBuilderUtil.AppendBytes(payloadAsList, payload.OptionSet);
            MessageBuilderUtil.AppendBytes(payloadAsList, payload.OptionClear);

            return BuildFullMessage(MessageBuilderDefs.CommandId.SetBoilerConfiguration, payloadAsList);
        }

        public IReadOnlyList<byte> Build(SetDefaultValuesCall payload)
        {
            var payloadAsList = new List<byte>(2);
            // The enum is cast to ushort, so its numeric value is what the device receives.
            MessageBuilderUtil.AppendBytes(payloadAsList, (ushort)payload.Method);

            return BuildFullMessage(MessageBuilderDefs.CommandId.ResetToDefaultValues, payloadAsList);
        }

        public IReadOnlyList<byte> Build(SetSystemTimeCall payload)
        {
            // Seven single bytes in the order second, minute, hour, day, month, day of week,
            // two-digit year.
            var payloadAsList = new List<byte>(7);
            MessageBuilderUtil.AppendBytes(payloadAsList, Convert.ToByte(payload.SystemTime.Second));
            MessageBuilderUtil.AppendBytes(payloadAsList, Convert.ToByte(payload.SystemTime.Minute));
            MessageBuilderUtil.AppendBytes(payloadAsList, Convert.ToByte(payload.SystemTime.Hour));
            MessageBuilderUtil.AppendBytes(payloadAsList, Convert.ToByte(payload.SystemTime.Day));
            MessageBuilderUtil.AppendBytes(payloadAsList, Convert.ToByte(payload.SystemTime.Month));
            // DayOfWeek numbers from Sunday as 0 to Saturday as 6, so a Wednesday is sent as 3.
            MessageBuilderUtil.AppendBytes(payloadAsList, Convert.ToByte((int)payload.SystemTime.DayOfWeek));
            // The year is reduced modulo 2000, so 2024 is sent as 24; Convert.ToByte throws
            // OverflowException for any remainder above 255.
            MessageBuilderUtil.AppendBytes(payloadAsList, Convert.ToByte(payload.SystemTime.Year % 2000));

            return BuildFullMessage(MessageBuilderDefs.CommandId.SetSystemTime, payloadAsList);
        }

        /// <summary>
        /// Virtual so that an endpoint builder can lay out this payload differently.
        /// </summary>
        public virtual IReadOnlyList<byte> Build(SetCustomerAndBoilerDataCall payload)
        {
            // The capacity hint depends on whether the SAP number will be appended; the list still
            // grows as needed.
            var payloadAsList = new List<byte>(IsSapEquipmentNumberSupported ? 12 : 8);
            MessageBuilderUtil.AppendBytes(payloadAsList, payload.CustomerNumber);
            MessageBuilderUtil.AppendBytes(payloadAsList, payload.BoilerNumber);

            // When the flag is false, the frame simply ends after the boiler number, so the
            // receiver sees a shorter payload.
            if (IsSapEquipmentNumberSupported)
            {
                MessageBuilderUtil.AppendBytes(payloadAsList, payload.EquipmentNumberSap);
            }
            else
            {
                Logger.Warn("[AbstractMessageBuilder.Build] Ignoring manufacturer ID (SAP equipment number) for 'Set Customer and Boiler Info' message. SAP number is not supported by this endpoint.");
            }

            return BuildFullMessage(MessageBuilderDefs.CommandId.GetCustomerAndBoilerData, payloadAsList);
        }

        public IReadOnlyList<byte> Build(SetRequestedTextsLanguageCall payload)
        {
            var payloadAsList = new List<byte>(1);
            // The index is narrowed to one byte with an unchecked cast, so only its low eight bits
            // are sent.
            MessageBuilderUtil.AppendBytes(payloadAsList, (byte)payload.Index);

            return BuildFullMessage(MessageBuilderDefs.CommandId.SetRequestedTextsLanguage, payloadAsList);
        }

        public IReadOnlyList<byte> Build(SetControllerLanguageCall payload)
        {
            var payloadAsList = new List<byte>(1);
            // The language value is cast to byte and sent as the only payload byte.
            MessageBuilderUtil.AppendBytes(payloadAsList, (byte)payload.Language);

            return BuildFullMessage(MessageBuilderDefs.CommandId.SetControllerLanguage, payloadAsList);
        }

        public IReadOnlyList<byte> Build(GetAccessRightsCall payload)
        {
            var payloadAsList = new List<byte>(2);
            // The access code is the only payload; the access level comes back in the response.
            MessageBuilderUtil.AppendBytes(payloadAsList, payload.Code);

            return BuildFullMessage(MessageBuilderDefs.CommandId.GetAccessLevel, payloadAsList);
        }

        public IReadOnlyList<byte> Build(SetInternalCounterCall payload)
        {
            // The mode byte leads the payload and tells the receiver how to read the bytes that
            // follow.
            var flag = (byte)payload.Mode;

            var payloadAsList = new List<byte>(5);
            MessageBuilderUtil.AppendBytes(payloadAsList, flag);
            // CounterId is written only in CounterArrayValue mode; in every other mode the raw
            // value follows the mode byte directly.
            if (payload.Mode == SetCounterMode.CounterArrayValue)
                MessageBuilderUtil.AppendBytes(payloadAsList, payload.CounterId);
            MessageBuilderUtil.AppendBytes(payloadAsList, payload.RawValue);

            return BuildFullMessage(MessageBuilderDefs.CommandId.GetInternalCounter, payloadAsList);
        }

        public IReadOnlyList<byte> Build(BoilerRemoteControlCall payload)
        {
            List<byte> payloadAsList = new List<byte>(2); 
            // The on/off enum is sent as its numeric value, widened to ushort.
            MessageBuilderUtil.AppendBytes(payloadAsList, (ushort)payload.OnOff);

            return BuildFullMessage(MessageBuilderDefs.CommandId.BoilerRemoteControl, payloadAsList);
        }

        public IReadOnlyList<byte> Build(HeatingCircuitStateCall payload)
        {
            List<byte> payloadAsList = new List<byte>(1);
            // Only the circuit number is sent, which makes this a state query rather than a state
            // change.
            MessageBuilderUtil.AppendBytes(payloadAsList, payload.CircuitNr);

            // This command name is misleading. In Outbacks it serves for state of heating circuits too.
            return BuildFullMessage(MessageBuilderDefs.CommandId.GetBoilerConfigurationSpsList, payloadAsList);
        }

        public IReadOnlyList<byte> Build(SetHeatingCircuitStateCall payload)
        {
            // The set variant shares the read command id and differs only in the state byte
            // appended after the circuit number.
            List<byte> payloadAsList = new List<byte>(2);
            MessageBuilderUtil.AppendBytes(payloadAsList, payload.CircuitNr);
            MessageBuilderUtil.AppendBytes(payloadAsList, (byte)payload.State);

            // This command name is misleading. In Outbacks it serves for state of heating circuits too.
            return BuildFullMessage(MessageBuilderDefs.CommandId.GetBoilerConfigurationSpsList, payloadAsList);
        }

        public IReadOnlyList<byte> Build(WaterBoilerStateCall payload)
        {
            List<byte> payloadAsList = new List<byte>(1);
            // Only the water boiler number is sent here, with no state byte.
            MessageBuilderUtil.AppendBytes(payloadAsList, payload.BoilerNr);

            // This command name is misleading. In Outbacks it serves for state of water boilers too.
            return BuildFullMessage(MessageBuilderDefs.CommandId.GetBoilerConfigurationSpsListNextOrSameAgain, payloadAsList);
        }

        public IReadOnlyList<byte> Build(SetWaterBoilerStateCall payload)
        {
            List<byte> payloadAsList = new List<byte>(2);
            // The boiler number comes first and the state byte second, under the same command id
            // as the query.
            MessageBuilderUtil.AppendBytes(payloadAsList, payload.BoilerNr);
            MessageBuilderUtil.AppendBytes(payloadAsList, (byte)payload.State);

            // This command name is misleading. In Outbacks it serves for state of water boilers too.
            return BuildFullMessage(MessageBuilderDefs.CommandId.GetBoilerConfigurationSpsListNextOrSameAgain, payloadAsList);
        }

        public IReadOnlyList<byte> Build(SetForcingCall payload)
        {
            var payloadAsList = new List<byte>();
            // One of two fixed text markers is chosen by Enabled and appended as the whole
            // payload.
            MessageBuilderUtil.AppendBytes(payloadAsList, payload.Enabled ? "P4TEST-2604" : "P4TEST-STOP");

            return BuildFullMessage(MessageBuilderDefs.CommandId.SetForcing, payloadAsList);
        }

        public IReadOnlyList<byte> Build(SetDigitalOutputCall payload)
        {
            var payloadAsList = new List<byte>(3);
            MessageBuilderUtil.AppendBytes(payloadAsList, payload.Id);
            // Automatic mode wins over IsTurnedOn: when IsAutomaticMode is true the on/off state
            // is not sent.
            byte value = payload.Value.IsAutomaticMode ? MessageBuilderDefs.PayloadConstants.DigitalOutputValues.MODE_AUTOMATIC : payload.Value.IsTurnedOn ? MessageBuilderDefs.PayloadConstants.DigitalOutputValues.MODE_MANUAL_ON : MessageBuilderDefs.PayloadConstants.DigitalOutputValues.MODE_MANUAL_OFF; // '0' or '1' or 'A'
            MessageBuilderUtil.AppendBytes(payloadAsList, value);

            return BuildFullMessage(MessageBuilderDefs.CommandId.SetDigitalOutputValue, payloadAsList);
        }

        public IReadOnlyList<byte> Build(SetDigitalInputCall payload)
        {
            var payloadAsList = new List<byte>(3);
            MessageBuilderUtil.AppendBytes(payloadAsList, payload.Id);
            // Same selection as for digital outputs, using the digital input constants.
            byte value = payload.Value.IsAutomaticMode ? MessageBuilderDefs.PayloadConstants.DigitalInputValues.MODE_AUTOMATIC : payload.Value.IsTurnedOn ? MessageBuilderDefs.PayloadConstants.DigitalInputValues.MODE_MANUAL_ON : MessageBuilderDefs.PayloadConstants.DigitalInputValues.MODE_MANUAL_OFF; // '0' or '1' or 'A'
            MessageBuilderUtil.AppendBytes(payloadAsList, value);

            return BuildFullMessage(MessageBuilderDefs.CommandId.SetDigitalInputValue, payloadAsList);
        }

        public IReadOnlyList<byte> Build(SetAnalogOutputCall payload)
        {
            var payloadAsList = new List<byte>(3);
            MessageBuilderUtil.AppendBytes(payloadAsList, payload.Id);
            // The automatic marker replaces the percentage, so the manual percentage is not sent
            // while automatic mode is set.
            byte value = payload.IsAutomaticMode ? MessageBuilderDefs.PayloadConstants.SetAnalogOutput.AUTOMATIC : payload.ManualOperationPercentage; // 0-100 or 0xFF == Auto mode (255)
            MessageBuilderUtil.AppendBytes(payloadAsList, value);

            return BuildFullMessage(MessageBuilderDefs.CommandId.SetAnalogOutputValue, payloadAsList);
        }

        public IReadOnlyList<byte> Build(SetManualOperationCall payload)
        {
            var payloadAsList = new List<byte>(3);
            MessageBuilderUtil.AppendBytes(payloadAsList, payload.Id);
            // Only on or off can be sent; this command has no automatic option.
            byte value = payload.Value.IsTurnedOn ? MessageBuilderDefs.PayloadConstants.DigitalManualOperationValues.MODE_MANUAL_ON : MessageBuilderDefs.PayloadConstants.DigitalManualOperationValues.MODE_MANUAL_OFF; // '0' or '1'
            MessageBuilderUtil.AppendBytes(payloadAsList, value);

            return BuildFullMessage(MessageBuilderDefs.CommandId.SetDigitalManualOperationVariable, payloadAsList);
        }

        public IReadOnlyList<byte> Build(AcknowledgeErrorCall payload)
        {
            var payloadAsList = new List<byte>(3);
            // External functions share one command id, and the leading sub-command byte selects
            // which function the following argument belongs to.
            MessageBuilderUtil.AppendBytes(payloadAsList, MessageBuilderDefs.PayloadConstants.ExternalFunctions.SUB_COMMAND_ACK_ERROR);
            MessageBuilderUtil.AppendBytes(payloadAsList, payload.ErrorId);

            return BuildFullMessage(MessageBuilderDefs.CommandId.ExternalCommand, payloadAsList); 
        }

        public IReadOnlyList<byte> Build(TriggerMasterDisplayButtonCall payload)
        {
            var payloadAsList = new List<byte>(3);
            MessageBuilderUtil.AppendBytes(payloadAsList, MessageBuilderDefs.PayloadConstants.ExternalFunctions.SUB_COMMAND_TRIGGER_BUTTON);
            // The button function enum is sent as its numeric value, widened to ushort.
            MessageBuilderUtil.AppendBytes(payloadAsList, (ushort)payload.Function);

            return BuildFullMessage(MessageBuilderDefs.CommandId.ExternalCommand, payloadAsList);
        }

        public IReadOnlyList<byte> Build(SetBoilerReleaseCall payload)
        {
            var payloadAsList = new List<byte>(3);
            MessageBuilderUtil.AppendBytes(payloadAsList, MessageBuilderDefs.PayloadConstants.ExternalFunctions.SUB_COMMAND_BOILER_RELEASE_CODE);
            // The release code enum is sent as its numeric value after the release sub-command
            // byte.
            MessageBuilderUtil.AppendBytes(payloadAsList, (ushort)payload.Code);

            return BuildFullMessage(MessageBuilderDefs.CommandId.ExternalCommand, payloadAsList);
        }

        public IReadOnlyList<byte> Build(TouchVersionCall payload)
        {
            var payloadAsList = new List<byte>(1);

            // The touch id is the only payload byte.
            MessageBuilderUtil.AppendBytes(payloadAsList, payload.TouchId);
            return BuildFullMessage(MessageBuilderDefs.CommandId.GetTouchVersion, payloadAsList);
        }

        public IReadOnlyList<byte> Build(GetCountersArrayCall c)
        {
            var payloadAsList = new List<byte>(1);
            // The payload is the fixed REQUEST_FIXED_PAYLOAD_ID alone; the request argument adds
            // nothing to the frame.
            MessageBuilderUtil.AppendBytes(payloadAsList, MessageBuilderDefs.PayloadConstants.CounterArray.REQUEST_FIXED_PAYLOAD_ID); // full array of counters

            return BuildFullMessage(MessageBuilderDefs.CommandId.GetInternalCounter, payloadAsList);
        }

        protected IReadOnlyList<byte> BuildFullMessage(MessageBuilderDefs.CommandId command, IReadOnlyList<byte> payload = null)
        {
            // Runs first, so an unsupported command throws before any length check or allocation.
            SafetyCheck(command);

            // A null payload counts as empty; only a payload of more than MAX_DATA_LEN bytes is
            // logged as fatal and rejected.
            if (payload != null && payload.Count > LegacyProtocolDefinitions.MAX_DATA_LEN)
            {
                Logger.Fatal($"Command payload is too long! Command: {StringUtils.ToHexString((byte)command)} ({command}); Payload length={payload.Count}");
                throw new InvalidOperationException("The payload length is more than allowed!");
            }

            int payloadLength = payload?.Count ?? 0;
            // Header layout: two start bytes, mode, a length that counts the command byte plus the
            // payload, then the command; for a 3-byte payload the length byte is 4.
            var list = new List<byte>(LegacyProtocolDefinitions.FRAME_OVERHEAD + payloadLength)
            {
                LegacyProtocolDefinitions.START_1,
                LegacyProtocolDefinitions.START_2,
                LegacyProtocolDefinitions.DEFAULT_MODE,
                (byte)(1 + payloadLength),
                (byte)command
            };

            // An empty payload adds nothing, so the CRC follows the command byte directly.
            if (payloadLength > 0)
            {
                list.AddRange(payload);
            }
            // The CRC covers every byte added so far, start bytes included, and is computed before
            // escaping so it matches the unescaped frame; the CRC byte itself can still be escaped
            // below.
            list.Add(ChecksumUtil.CalculateCrc(list));
            // Escaping comes last so that the length byte and CRC describe the logical frame
            // rather than the escaped bytes on the wire.
            ReplaceControlCharacters(list);

            // The returned list is the escaped frame and can be longer than FRAME_OVERHEAD plus
            // the payload length.
            return list;
        }

        /// <summary>
        /// Replaces control characters in the frame with their two-byte escape sequences.
        /// </summary>
        /// <param name="rawFrame">Frame bytes that may contain control characters.</param>
        private static void ReplaceControlCharacters(IList<byte> rawFrame)
        {
            // Scanning starts at index 2, so the two start bytes are never escaped; every later
            // byte, including mode, length, command and CRC, is checked.
            int i = 2;
            while (i < rawFrame.Count)
            {
                // The cast to a nullable lets FirstOrDefault return null when no entry in
                // ControlCharacters.ALL matches the byte.
                var control = ControlCharacters.ALL
                    .Where(x => x.Value == rawFrame[i])
                    .Cast<ControlCharacters.ControlCharacter?>()
                    .FirstOrDefault();

                if (control != null)
                {
                    // The matching byte is overwritten by Replacement1 and Replacement2 is placed
                    // right after it, so the frame grows by one byte for each match.
                    rawFrame[i] = control.Value.Replacement1;
                    // A match at the last index (usually the CRC) has no following byte, so the
                    // second replacement byte is appended at the end instead of inserted.
                    if (rawFrame.Count > (i + 1))
                    {
                        rawFrame.Insert(i + 1, control.Value.Replacement2);
                    }
                    else
                    {
                        rawFrame.Add(control.Value.Replacement2);
                    }

                    // An extra increment to move past inserted byte
                    i++;
                }
                // The index moves on, so with the extra step above a match at index 5 resumes
                // scanning at 7 and the inserted byte is never re-examined.
                i++;
            }
        }

        /// <summary>
        /// Logs and throws with the command in hex, the concrete builder type and
        /// ConnectedBoilerVersion, so the error shows which endpoint refused which command.
        /// </summary>
        private void SafetyCheck(MessageBuilderDefs.CommandId cmd)
        {
            if (IsCommandSupported(cmd))
            {
                return;
            }

            string errorMessage = $"Command {StringUtils.ToHexString((byte)cmd)} ({cmd}) is not supported by this message builder instance! Type: {GetType().Name}, Boiler version: {ConnectedBoilerVersion}";
            Logger.Error(errorMessage);
            throw new InvalidOperationException(errorMessage);
        }

        /// <summary>
        /// Each builder instance holds its own reference from Logging.Logger.Default(); derived
        /// classes can use it because it is protected.
        /// </summary>
        protected readonly ILog Logger = Logging.Logger.Default();
    }
}
