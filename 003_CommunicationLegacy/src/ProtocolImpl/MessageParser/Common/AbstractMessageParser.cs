/*
 * Decodes a byte stream of the legacy protocol into typed reply objects and hands each one, with
 * an ErrorCode, to the IParsedMessageCallback given to the constructor. ParseFrame takes one byte
 * per call and runs a state machine over start word, mode, length, message ID, data and checksum,
 * undoing two-byte escape sequences on the way. A frame whose checksum matches goes to
 * ParseFramePayload, which first lets the subclass claim it through ParseFramePayloadCustom and
 * otherwise picks a per-message parser by ID. Each parser checks the payload length, reads fields
 * in order through MessageParserUtil with a shared byte pointer, and reports the reply. State kept
 * across frames includes the menu entry counter and the counter-array flag, so
 * ResetMenuListEntryCounter and SetIsCounterArrayResponseExpected must be called before the
 * replies they affect arrive.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

using Common.Util;

using Communication.Common.Data;
using System.Diagnostics.CodeAnalysis;
using Version = Communication.Common.Data.Version;

namespace Communication.Legacy.ProtocolImpl.MessageParser.Common
{
    using ControlCharacters = Communication.Legacy.ProtocolImpl.ControlCharacters;

    /// <summary>
    /// Base for the protocol-specific parsers; subclasses supply parameter parsing and may take
    /// over any message ID. All frame state lives in instance fields and changes with every byte,
    /// so the bytes of one stream must go to one instance, in arrival order.
    /// </summary>
    internal abstract class AbstractMessageParser : IDisposable
    {
        /// <summary>
        /// Makes Dispose run its work once; later calls return at once.
        /// </summary>
        private bool _DisposedValue;

        /// <summary>
        /// Receives every reply built here, including failed ones; set in the constructor and set
        /// to null by Dispose.
        /// </summary>
        protected IParsedMessageCallback MessageCallback;
        /// <summary>
        /// The part of the frame the next unescaped byte belongs to; ResetParserFrameState puts it
        /// back to StartWordByte1.
        /// </summary>
        private ParserFrameState     _State;
        /// <summary>
        /// The frame being assembled; a new instance with an empty payload list is created each
        /// time a valid mode byte arrives.
        /// </summary>
        private MessageFrame         _Msg;
        /// <summary>
        /// Running checksum over mode, length, message ID and data bytes; the start word and the
        /// checksum byte itself are not included.
        /// </summary>
        private byte                 _Crc;
        /// <summary>
        /// Seed for the checksum, applied when the mode byte is folded in.
        /// </summary>
        private const           byte START_CRC = 1;

        /// <summary>
        /// The previous byte as received, before unescaping, used only to spot the START_1, START_2
        /// pair.
        /// </summary>
        private byte _PreviousByte;
        /// <summary>
        /// True after the first byte of an escape pair has been taken, until its second byte
        /// arrives.
        /// </summary>
        private bool _LastByteWasControlCharacter;
        /// <summary>
        /// The first byte of a pending escape pair, needed to find the pair's control character
        /// once the second byte is known.
        /// </summary>
        private byte _ControlReplacement1;

        /// <summary>
        /// Limits the invalid start byte error to one log line per search for a new frame; cleared
        /// by ResetParserFrameState.
        /// </summary>
        private bool _PrintedSearchForFirstByte;

        /// <summary>
        /// Numbers the full menu list entries; incremented before each one is parsed, so the first
        /// entry after ResetMenuListEntryCounter gets index 1.
        /// </summary>
        private short _MenuEntryCounter;
        /// <summary>
        /// Decides whether a GetCounterArray frame is read as a counter array or as the answer to
        /// setting a counter value, because both arrive under the same message ID.
        /// </summary>
        private bool  _IsCounterArrayResponseExpected;

        /// <summary>
        /// Raw bytes of the current frame, start word and escape bytes included, kept only so frame
        /// errors can be logged in hex.
        /// </summary>
        private readonly List<byte> _LogFrameBytesBuffer = new List<byte>();

        protected readonly log4net.ILog     Logger      = Logging.Logger.Default();
        /// <summary>
        /// Reads typed fields from payloads and writes the error and warning logs of the payload
        /// parsers.
        /// </summary>
        protected readonly MessageParserUtil ParserUtil = new MessageParserUtil();

        /// <summary>
        /// Compared in ParseCurrentValueEntryPayload to decide how the unit byte is reported;
        /// starts as ZeroVersion until set from outside.
        /// </summary>
        public Version ConnectedBoilerVersion { get; set; } = Version.ZeroVersion;

        /// <summary>
        /// Tried for every frame before the built-in switch; when the first value is true the
        /// second becomes the result and the base parser is skipped, so a subclass can replace the
        /// handling of any message ID.
        /// </summary>
        protected abstract (bool, bool) ParseFramePayloadCustom(MessageParserDefs.MessageId msg, byte[] payload);

        public abstract void SetFreeTextStringParameterIdsHint(IReadOnlyList<short> freeTextParameterIds);

        /// <summary>
        /// Called for ParameterListEntry frames.
        /// </summary>
        protected abstract bool ParseParameterEntryPayload(byte[] payload);

        /// <summary>
        /// Called for ParameterValue frames.
        /// </summary>
        protected abstract bool ParseParameterByIdPayload(byte[] payload);

        [Obsolete("Might will be removed completely. Unknown if it actually will be required.")]
        protected abstract Unit ParseCurrentValueEntryPayloadInternal(char unitChar, short scale, short visualizationScale);

        /// <summary>
        /// A null callback throws ArgumentNullException, since every parser reports through it.
        /// </summary>
        protected AbstractMessageParser(IParsedMessageCallback callback)
        {
            this.MessageCallback = callback ?? throw new ArgumentNullException(nameof(callback), "Parsed messages cannot be processed without a callback");
        }


        /// <summary>
        /// Feeds one received byte into the frame decoder; results leave only through the callback.
        /// Example frame: START_1, START_2, DEFAULT_MODE, length 3, ID, d1, d2, checksum. Length 3
        /// gives a payload of 2, so after the ID the state is Data, after d2 it is CRC, and the
        /// last byte is compared with the running checksum before the payload is parsed.
        /// </summary>
        public void ParseFrame(byte newByte)
        {
            // Recorded before any check so a later error log shows the bytes exactly as they
            // arrived.
            this._LogFrameBytesBuffer.Add(newByte);

            // Raw bytes are compared here, before unescaping and in any state, so a start word
            // anywhere restarts the frame and silently drops whatever was half assembled. _Msg and
            // _Crc need no reset because the mode byte replaces both.
            if (this._PreviousByte == LegacyProtocolDefinitions.START_1
                && newByte == LegacyProtocolDefinitions.START_2)
            {
                //The next byte shall be the Mode
                this._State = ParserFrameState.Mode;
                this._PreviousByte = newByte;
                // Drops a half-read escape pair from the abandoned frame so it cannot swallow the
                // mode byte.
                this._LastByteWasControlCharacter = false;
                //Since a newer message awaits, the current one should be ingested now, possibly losing some bytes.
                //No parsing attempts of the current buffer are made but cached anyway if parsing failed.
                return;
            }

            // Stored before unescaping so the start word check always sees wire bytes.
            this._PreviousByte = newByte;

            // True means the byte was the first half of an escape pair and there is nothing to
            // process yet; on the second half newByte has been replaced by the decoded byte and
            // carries on through the switch.
            if (this.ReplaceByteIfNecessary(ref newByte))
            {
                return;
            }

            switch (this._State)
            {
                // Bytes are discarded while waiting; leaving this state happens only through the
                // start word check above, never in this case.
                case ParserFrameState.StartWordByte1:
                    if (newByte != LegacyProtocolDefinitions.START_1 && !this._PrintedSearchForFirstByte)
                    {
                        this.LogFrameError("Invalid start word byte. Waiting to receive new start word.");
                        // Together with the flag, the buffer is cleared once at the first junk
                        // byte, so a later frame error log starts at that point instead of at old
                        // traffic.
                        this._PrintedSearchForFirstByte = true;
                        this._LogFrameBytesBuffer.Clear();
                    }

                    //else Still possibly seeing start byte 1  
                    break;
                // Nothing in this code sets this state, because the second start byte is handled
                // by the start word check; reaching it resets the parser.
                case ParserFrameState.StartWordByte2:
                    //Not used. Second start byte is later used as mode byte.
                    this.LogFrameError("Reached state which should not happen.");
                    this.ResetParserFrameState();
                    break;
                // The mode byte is the first byte covered by the checksum and the point where a
                // new frame object starts.
                case ParserFrameState.Mode:
                    if (newByte != LegacyProtocolDefinitions.DEFAULT_MODE)
                    {
                        this.LogFrameError("Mode did not match the expected value.");
                        this.ResetParserFrameState();
                    }
                    else
                    {
                        this._Msg = new MessageFrame()
                        {
                            Payload = new List<byte>(),
                        };
                        // Seeded from START_CRC rather than the old _Crc, so leftovers of an
                        // abandoned frame cannot affect the result.
                        this._Crc = Legacy.Util.ChecksumUtil.UpdateCrc(START_CRC, newByte);
                        this._State = ParserFrameState.PayloadLength;
                    }

                    break;
                case ParserFrameState.PayloadLength:
                    // The length byte also counts the message ID byte, so 0 is rejected because an
                    // ID must always be present. Values above MAX_DATA_LEN are rejected as well.
                    if (newByte > LegacyProtocolDefinitions.MAX_DATA_LEN || newByte < 1)
                    {
                        this.LogFrameError("Frame payload length exceeded allowed length.");
                        this.ResetParserFrameState();
                    }
                    else
                    {
                        // Stored without the message ID byte: a length byte of 5 means one ID byte
                        // and 4 payload bytes; a length of 1 means an empty payload.
                        this._Msg.PayloadLength = (byte)(newByte - 1);
                        this._Crc = Legacy.Util.ChecksumUtil.UpdateCrc(this._Crc, newByte);
                        this._State = ParserFrameState.Message;
                    }

                    break;
                case ParserFrameState.Message:
                    // The ID is cast without a range check; IDs that no parser knows are rejected
                    // later by ParseFramePayload throwing NotSupportedException.
                    this._Msg.MessageId = (MessageParserDefs.MessageId)newByte;
                    this._Crc = Legacy.Util.ChecksumUtil.UpdateCrc(this._Crc, newByte);
                    // A frame with no payload, such as a ping reply, goes straight from its ID to
                    // the checksum byte.
                    this._State = this._Msg.PayloadLength == 0 ? ParserFrameState.CRC : ParserFrameState.Data;
                    break;
                case ParserFrameState.Data:
                    this._Msg.Payload.Add(newByte);
                    this._Crc = Legacy.Util.ChecksumUtil.UpdateCrc(this._Crc, newByte);

                    // Data is entered only when PayloadLength is at least 1 and the list starts
                    // empty, so this equality is reached after exactly PayloadLength bytes.
                    if (this._Msg.Payload.Count == this._Msg.PayloadLength)
                    {
                        this._State = ParserFrameState.CRC;
                    }

                    break;
                case ParserFrameState.CRC:
                    this._Msg.Crc = newByte;
                    // On a mismatch the whole frame is dropped without calling the callback, so
                    // callers see no reply for it at all.
                    if (this._Msg.Crc != this._Crc)
                    {
                        this.LogFrameError("Invalid checksum");
                        this.ResetParserFrameState();
                    }
                    else
                    {
                        // Any exception from the payload parsers, for example the
                        // NotSupportedException for an unknown ID or a DateTime out of range, is
                        // logged as a frame error instead of leaving ParseFrame, and the parser
                        // resets either way.
                        try
                        {
                            if (!this.ParseFramePayload(this._Msg.MessageId, this._Msg.Payload))
                            {
                                // False means the payload parser rejected the data; most parsers
                                // have already sent the reply with FormatError to the callback by
                                // then.
                                this.LogFrameError("Failed to parse payload of message " + StringUtils.ToHexString((byte)this._Msg.MessageId));
                            }
                        }
                        catch (NotSupportedException exc)
                        {
                            this.LogFrameError(exc.Message);
                        }
                        catch (Exception exc)
                        {
                            this.LogFrameError(exc.Message);
                        }

                        // Done after every checked frame, good or bad, so the next byte is treated
                        // as part of a search for a new start word.
                        this.ResetParserFrameState();
                    }

                    break;
                default:
                    // Reached only if _State holds a value outside the handled cases; the parser
                    // resets to recover.
                    this.Logger.Fatal("Unknown legacy message parser state");
                    this.ResetParserFrameState();
                    break;
            }
        }

        /// <summary>
        /// Call before a menu list is requested so that numbering of its entries restarts at 1.
        /// </summary>
        public void ResetMenuListEntryCounter()
        {
            this._MenuEntryCounter = 0;
        }

        /// <summary>
        /// The value stays in force for every later GetCounterArray frame until it is set again.
        /// </summary>
        public void SetIsCounterArrayResponseExpected(bool isExpected)
        {
            this._IsCounterArrayResponseExpected = isExpected;
        }

        /// <summary>
        /// Puts the decoder back to searching for a start word. _Msg, the menu counter and the
        /// counter-array flag are left alone. Clearing _PreviousByte keeps an old START_1 from
        /// pairing with the next byte.
        /// </summary>
        private void ResetParserFrameState()
        {
            this._PreviousByte = 0;
            this._ControlReplacement1 = 0;
            this._Crc = 0;
            this._State = ParserFrameState.StartWordByte1;
            this._PrintedSearchForFirstByte = false;
            this._LastByteWasControlCharacter = false;
            this._LogFrameBytesBuffer.Clear();
        }

        /// <summary>
        /// Writes the message with the buffered frame bytes in hex when there are any; it does not
        /// clear the buffer, which is left to ResetParserFrameState.
        /// </summary>
        private void LogFrameError(string msg)
        {
            if (this._LogFrameBytesBuffer.Count > 0)
            {
                // Sized at five characters per byte to fit each hex value and its separating space
                // without regrowing.
                StringBuilder bytesString = new StringBuilder(this._LogFrameBytesBuffer.Count * 5);
                foreach (var item in this._LogFrameBytesBuffer)
                {
                    bytesString.Append(StringUtils.ToHexString(item) + " ");
                }

                this.Logger.Error($"Failed to parse frame: {msg} (see bytes in the next line)\r\nReceived bytes: {bytesString}");
            }
            else
            {
                this.Logger.Error("Failed to parse frame: " + msg);
            }
        }

        /// <summary>
        /// Undoes the escaping of control characters, where one wire byte is sent as the pair
        /// Replacement1, Replacement2 of a ControlCharacters entry. Returns true only for the first
        /// byte of a pair. Example: bytes R1 and R2 of one entry yield a single byte with that
        /// entry's Value on the second call, and false is returned so it is processed.
        /// </summary>
        private bool ReplaceByteIfNecessary(ref byte incomingByte)
        {
            byte tmpByte = incomingByte;

            if (!this._LastByteWasControlCharacter)
            {
                // Any byte equal to the first replacement byte of any entry opens an escape pair,
                // whatever its position in the frame.
                if (ControlCharacters.ALL.Any(x => x.Replacement1 == tmpByte))
                {
                    this._LastByteWasControlCharacter = true;
                    this._ControlReplacement1 = tmpByte;

                    return true; //byte not yet complete
                }
            }
            else
            {
                // Cast to the nullable type so that FirstOrDefault yields null when no entry has
                // this pair, instead of a default ControlCharacter that would look like a match.
                var controlChar = ControlCharacters.ALL.Where(x => x.Replacement1 == this._ControlReplacement1
                                                                   && x.Replacement2 == tmpByte)
                                                       .Cast<ControlCharacters.ControlCharacter?>()
                                                       .FirstOrDefault();

                if (controlChar != null)
                {
                    // The decoded byte is written back through the ref parameter, so ParseFrame
                    // goes on with it as if it had been received directly.
                    incomingByte = controlChar.Value.Value;
                }
                else
                {
                    //This case can not happen, if the combination of both bytes did not exist, the first byte would not have been replaced
                    this.Logger.Error("Did not replace byte although it should happen!");
                    // Restarts the frame search without clearing the log buffer; the current byte
                    // is still returned for processing, now in the StartWordByte1 state.
                    this._State = ParserFrameState.StartWordByte1;
                    this._PreviousByte = 0;
                }

                // Cleared after both outcomes, so the next byte is judged afresh as a possible
                // first half of a pair.
                this._LastByteWasControlCharacter = false;
            }

            return false;
        }

        /// <summary>
        /// Routes one checked payload by message ID. ParserUtil is given the ID first so its logs
        /// name the message, the list is copied to an array that all parsers share, and the
        /// subclass hook runs before the switch. The returned bool only tells ParseFrame whether to
        /// log a failure; replies go to the callback.
        /// </summary>
        private bool ParseFramePayload(MessageParserDefs.MessageId msg, List<byte> dataList)
        {
            this.ParserUtil.SetLoggingInfo(msg);

            byte[] payload = dataList.ToArray();

            (bool parsingFinished, bool returnCode) = this.ParseFramePayloadCustom(msg, payload);
            if (parsingFinished)
            {
                return returnCode;
            }

            // Some IDs share a parser: both heating time IDs use ParseHeatingTimeEntryPayload, and
            // ErrorListEntry and ErrorNew both use ParseErrorEntryPayload.
            switch (msg)
            {
                case MessageParserDefs.MessageId.Ping:
                    return this.ParsePingPayload(payload);
                case MessageParserDefs.MessageId.Echo:
                    return this.ParseEchoPayload(payload);
                case MessageParserDefs.MessageId.MenuListEntry:
                    return this.ParseMenuEntryPayload(payload);
                case MessageParserDefs.MessageId.ParameterListEntry:
                    return this.ParseParameterEntryPayload(payload);
                case MessageParserDefs.MessageId.CurrentValuesListEntry:
                    return this.ParseCurrentValueEntryPayload(payload);
                case MessageParserDefs.MessageId.HeatingTimesListEntry:
                    return this.ParseHeatingTimeEntryPayload(payload);
                case MessageParserDefs.MessageId.HeatingTimesViaId:
                    return this.ParseHeatingTimeEntryPayload(payload);
                case MessageParserDefs.MessageId.InfoTextsListEntry:
                    return this.ParseInfoTextEntryPayload(payload);
                case MessageParserDefs.MessageId.ErrorListEntry:
                    return this.ParseErrorEntryPayload(payload);
                case MessageParserDefs.MessageId.ErrorNew:
                    return this.ParseErrorEntryPayload(payload);
                case MessageParserDefs.MessageId.BoilerConfiguration:
                    return this.ParseBoilerConfigurationPayload(payload);
                case MessageParserDefs.MessageId.StringParameterTextsListEntry:
                    return this.ParseParameterTextEntryPayload(payload);
                case MessageParserDefs.MessageId.UnitTextsListEntry:
                    return this.ParseUnitTextEntryPayload(payload);
                case MessageParserDefs.MessageId.CurrentValuesById:
                    return this.ParseCurrentValueByIdPayload(payload);
                case MessageParserDefs.MessageId.AnalogOutputsById:
                    return this.ParseAnalogOutputPayload(payload);
                case MessageParserDefs.MessageId.DigitalOutputsById:
                    return this.ParseDigitalOutputPayload(payload);
                case MessageParserDefs.MessageId.DigitalInputsById:
                    return this.ParseDigitalInputPayload(payload);
                case MessageParserDefs.MessageId.DigitalManualOperationVariablesById:
                    return this.ParseDigitalManualOperationPayload(payload);
                case MessageParserDefs.MessageId.ParameterValue:
                    return this.ParseParameterByIdPayload(payload);
                case MessageParserDefs.MessageId.ParameterValueHasChanged:
                    return this.ParseParameterChangedPayload(payload);
                case MessageParserDefs.MessageId.HeatingTimeChanged:
                    return this.ParseHeatingTimeChangedPayload(payload);
                case MessageParserDefs.MessageId.SetBoilerConfiguration:
                    return this.ParseSetBoilerConfigurationPayload(payload);
                case MessageParserDefs.MessageId.Reset:
                    return this.ParseResetToDefaultValuesPayload(payload);
                case MessageParserDefs.MessageId.BoilerAndSystemCondition:
                    return this.ParseBoilerAndSystemStatusPayload(payload);
                case MessageParserDefs.MessageId.SystemTimeAndVersion:
                    return this.ParseVersionAndSystemTimePayload(payload);
                case MessageParserDefs.MessageId.TouchVersion:
                    return this.ParseTouchVersionPayload(payload);
                case MessageParserDefs.MessageId.VisualizationStatusFlags:
                    return this.ParseVisualizationStatusFlagPayload(payload);
                case MessageParserDefs.MessageId.CustomerAndBoilerData:
                    return this.ParseCustomerAndBoilerDataPayload(payload);
                case MessageParserDefs.MessageId.RequestedTextsLanguage:
                    return this.ParseSetTextsLanguagePayload(payload);
                case MessageParserDefs.MessageId.ControllerLanguage:
                    return this.ParseSetControllerLanguagePayload(payload);
                case MessageParserDefs.MessageId.AccessLevel:
                    return this.ParseGetAccessRightsPayload(payload);
                case MessageParserDefs.MessageId.BoilerRemoteControl:
                    return this.ParseTurnBoilerOnOffPayload(payload);
                case MessageParserDefs.MessageId.HeatingCircuitState:
                    return this.ParseHeatingCircuitStatePayload(payload);
                case MessageParserDefs.MessageId.WaterBoilerState:
                    return this.ParseWaterBoilerStatePayload(payload);
                case MessageParserDefs.MessageId.SetForcing:
                    return this.ParseSetForcingPayload(payload);
                case MessageParserDefs.MessageId.SetDigitalOutputValue:
                    return this.ParseSetDigitalOutputPayload(payload);
                case MessageParserDefs.MessageId.SetDigitalInputValue:
                    return this.ParseSetDigitalInputPayload(payload);
                case MessageParserDefs.MessageId.SetAnalogOutputValue:
                    return this.ParseSetAnalogOutputPayload(payload);
                case MessageParserDefs.MessageId.SetDigitalManualOperationVariable:
                    return this.ParseSetManualOperationVariablePayload(payload);
                case MessageParserDefs.MessageId.ExternalCommand:
                    return this.ParseExternalDisplayFunctionsPayload(payload);
                // The same ID serves two replies, and the flag set through
                // SetIsCounterArrayResponseExpected decides which parser reads it.
                case MessageParserDefs.MessageId.GetCounterArray:
                    if (this._IsCounterArrayResponseExpected)
                    {
                        return this.ParseCounterArrayPayload(payload);
                    }

                    if (!this._IsCounterArrayResponseExpected)
                    {
                        return this.ParseSetCounterValuePayload(payload);
                    }

                    break;
            }

            // Reached for IDs without a case; ParseFrame catches this and logs it as a frame
            // error.
            throw new NotSupportedException("Received unknown message ID " + StringUtils.ToHexString((byte)msg) + ".");
        }

        #region Base parser methods

        /// <summary>
        /// Clears the callback and the frame state; ParserUtil, the logger, the menu counter and
        /// the counter-array flag are left untouched.
        /// </summary>
        public void Dispose()
        {
            if(this._DisposedValue){return;}
            
            this.MessageCallback = null;
            this.ResetParserFrameState();
            
            this._DisposedValue = true;
        }

        /// <summary>
        /// A payload of exactly one byte is a list's end marker holding only the Next flag. It is
        /// still reported as short when that byte says NEXT_ENTRY, but a warning is logged because
        /// an end marker that announces another entry contradicts itself.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected bool IsShortListEntry(in byte[] payload)
        {
            bool result = 1 == payload.Length;

            if (result && payload.Length > 0 && payload[0] == LegacyProtocolDefinitions.NEXT_ENTRY)
            {
                this.LogWarning("Received empty list entry (only one byte) with 'Next' set to true.");
            }

            return result;
        }

        /// <summary>
        /// A ping reply must carry no payload; the callback gets a PingReply either way, with
        /// FormatError when any bytes are present.
        /// </summary>
        protected bool ParsePingPayload(in byte[] payload)
        {
            if (0 != payload.Length)
            {
                this.LogError("Unexpected payload length.", $"Expected: {0}, Actual: {payload.Length}");
                MessageCallback.Callback(new PingReply(), ErrorCode.FormatError);
                return false;
            }

            MessageCallback.Callback(new PingReply(), ErrorCode.Success);
            return true;
        }

        /// <summary>
        /// The whole payload is read as the echoed text; there is no length check and the result is
        /// always Success.
        /// </summary>
        private bool ParseEchoPayload(in byte[] payload)
        {
            var msg       = new Echo();
            int bytePtr   = 0;

            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.Text);

            MessageCallback.Callback(msg, ErrorCode.Success);

            return true;
        }

        /// <summary>
        /// Menu list entries are parsed one per frame. A one-byte payload is the end of the list
        /// and goes out as EarlyEnd without touching the counter. A full entry is numbered through
        /// _MenuEntryCounter and its fields are read in fixed order, ending with the caption text.
        /// </summary>
        private bool ParseMenuEntryPayload(byte[] payload)
        {
            int             bytePtr = 0;
            var             msg     = new MenuListEntryReply();

            // The end marker still returns true, so ParseFrame does not log it as a failure.
            if (this.IsShortListEntry(payload))
            {
                this.ParserUtil.Parse(payload, ref bytePtr, ref msg.Next);
                MessageCallback.Callback(msg, ErrorCode.EarlyEnd);
                return true;
            }

            if (MessageParserDefs.PayloadLengths.MENU_LIST_ENTRY_MIN > payload.Length)
            {
                this.LogError("Unexpected payload length", $"Expected minimum: {MessageParserDefs.PayloadLengths.MENU_LIST_ENTRY_MIN}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }

            // Incremented before the fields are read, so the first full entry after a reset gets
            // 1, the second 2, and so on.
            this._MenuEntryCounter++;
            msg.ListIndex = this._MenuEntryCounter;

            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.Next);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.DisplayType);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.ImageId);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.CurrentLevel);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.NextLevel);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.ConfigurationGroup);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.ConfigurationCode);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.OptionSet);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.OptionAnd);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.OptionClear);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.Permission);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.ParamId);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.InfoId);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.Caption);

            // All trailing colons are removed, so a caption "Boiler::" arrives as "Boiler".
            msg.Caption = msg.Caption.TrimEnd(':');

            MessageCallback.Callback(msg, ErrorCode.Success);
            return true;
        }

        /// <summary>
        /// Reads one entry of the current values list: the Next flag, scale, visualization scale,
        /// decimal places, unit byte and ID, in that order, with the same end marker handling as
        /// the other list parsers.
        /// </summary>
        private bool ParseCurrentValueEntryPayload(byte[] payload)
        {
            int                    bytePtr = 0;
            var                    msg     = new CurrentValuesListEntryReply();

            if (this.IsShortListEntry(payload))
            {
                this.ParserUtil.Parse(payload, ref bytePtr, ref msg.Next);
                MessageCallback.Callback(msg, ErrorCode.EarlyEnd);
                return true;
            }

            if (MessageParserDefs.PayloadLengths.CURRENT_VALUES_LIST_ENTRY_MIN > payload.Length)
            {
                this.LogError("Unexpected payload length.", $"Expected minimum: {MessageParserDefs.PayloadLengths.CURRENT_VALUES_LIST_ENTRY_MIN}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }

            byte unitByte = 0;
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.Next);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.Scale);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.VisuScale);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.DecimalPlaces);
            this.ParserUtil.Parse(payload, ref bytePtr, ref unitByte);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.Id);

            // Only an instance of exactly Ltc3200MessageParser, not of a type derived from it,
            // takes this path, and only when the connected version is below
            // MIN_VERSION_UNITS_LIST. The unit byte is then sent as its decimal text, e.g. byte 7
            // becomes "7"; otherwise the byte itself is sent.
            if (typeof(Ltc.Ltc3200MessageParser) == this.GetType()
                && Ltc.Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_UNITS_LIST > this.ConnectedBoilerVersion)
            {
                this.LogWarning("Old unit parsing/handling not implemented.");
                msg.Unit = new Variant<byte, string>(unitByte.ToString());
            }
            else
            {
                msg.Unit = new Variant<byte, string>(unitByte);
            }

            // Example: Scale 10 with DecimalPlaces 0 becomes DecimalPlaces 1; with Scale 1 the
            // value from the payload is kept.
            if (msg.Scale > 1 && msg.DecimalPlaces == 0)
            {
                msg.DecimalPlaces = 1; //To ensure the correct amount of fraction digits is displayed.
            }


            MessageCallback.Callback(msg, ErrorCode.Success);
            return true;
        }

        /// <summary>
        /// Sends whatever ErrorCode the shared parser returned and always returns true, so
        /// ParseFrame never logs a failure for a malformed heating time entry.
        /// </summary>
        private bool ParseHeatingTimeEntryPayload(byte[] payload)
        {
            var returnCode = this.ParseHeatingTimeEntryPayload(payload, out HeatingTimeListEntryReply result);
            MessageCallback.Callback(result, returnCode);
            return true;
        }

        /// <summary>
        /// Apart from the one-byte end marker, the payload must be exactly
        /// HEATING_TIMES_LIST_ENTRY long. The layout is Next, Id, then four phases of a start byte
        /// followed by an end byte. The two local bytes are reused for each phase.
        /// </summary>
        private ErrorCode ParseHeatingTimeEntryPayload(byte[] payload, out HeatingTimeListEntryReply result)
        {
            int  bytePtr        = 0;
            // Created before any check so that the out value always holds an object the wrapper
            // can pass to the callback, even with FormatError.
            result = new HeatingTimeListEntryReply();

            // An end marker has only the Next flag; Id and all four phases are left at their
            // defaults.
            if (this.IsShortListEntry(payload))
            {
                this.ParserUtil.Parse(payload, ref bytePtr, ref result.Next);
                return ErrorCode.EarlyEnd;
            }

            // Unlike most list parsers this one wants an exact length, not a minimum.
            if (MessageParserDefs.PayloadLengths.HEATING_TIMES_LIST_ENTRY != payload.Length)
            {
                this.LogError("Unexpected payload length.", $"Expected: {MessageParserDefs.PayloadLengths.HEATING_TIMES_LIST_ENTRY}, Actual: {payload.Length}");
                return ErrorCode.FormatError;
            }

            byte startByte  = 0;
            byte endByte    = 0;

            this.ParserUtil.Parse(payload, ref bytePtr, ref result.Next);
            this.ParserUtil.Parse(payload, ref bytePtr, ref result.Id);
            this.ParserUtil.Parse(payload, ref bytePtr, ref startByte);
            this.ParserUtil.Parse(payload, ref bytePtr, ref endByte);
            result.Phase1 = MessageParserUtil.ConvertHeatingTime(startByte, endByte);
            this.ParserUtil.Parse(payload, ref bytePtr, ref startByte);
            this.ParserUtil.Parse(payload, ref bytePtr, ref endByte);
            result.Phase2 = MessageParserUtil.ConvertHeatingTime(startByte, endByte);
            this.ParserUtil.Parse(payload, ref bytePtr, ref startByte);
            this.ParserUtil.Parse(payload, ref bytePtr, ref endByte);
            result.Phase3 = MessageParserUtil.ConvertHeatingTime(startByte, endByte);
            this.ParserUtil.Parse(payload, ref bytePtr, ref startByte);
            this.ParserUtil.Parse(payload, ref bytePtr, ref endByte);
            result.Phase4 = MessageParserUtil.ConvertHeatingTime(startByte, endByte);

            return ErrorCode.Success;
        }

        /// <summary>
        /// Reads one info text entry: Next flag, ID, then the text; one-byte payloads are end
        /// markers.
        /// </summary>
        private bool ParseInfoTextEntryPayload(byte[] payload)
        {
            int                     bytePtr = 0;
            InfoTextListEntryReply msg     = new InfoTextListEntryReply();

            if (this.IsShortListEntry(payload))
            {
                this.ParserUtil.Parse(payload, ref bytePtr, ref msg.Next);
                MessageCallback.Callback(msg, ErrorCode.EarlyEnd);
                return true;
            }

            if (MessageParserDefs.PayloadLengths.INFO_TEXTS_LIST_ENTRY_MIN > payload.Length)
            {
                this.LogError("Unexpected payload length.", $"Expected minimum: {MessageParserDefs.PayloadLengths.INFO_TEXTS_LIST_ENTRY_MIN}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }

            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.Next);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.Id);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.Text);

            //These characters are not allowed by the touch display and are supposed to be replaced by "\r".
            if (!string.IsNullOrWhiteSpace(msg.Text) && msg.Id != 54)
            {
                msg.Text = msg.Text.Replace("\n", "\r", StringComparison.Ordinal);
                msg.Text = msg.Text.Replace("\0", "\r", StringComparison.Ordinal);
                msg.Text = msg.Text.Replace("\b", "\r", StringComparison.Ordinal);
            }

            MessageCallback.Callback(msg, ErrorCode.Success);
            return true;
        }

        /// <summary>
        /// Reads one error list entry: Next flag, error number, area type flags, status, six
        /// timestamp bytes, then the error text. An unreadable timestamp is clamped into range
        /// instead of failing the entry, so the callback always gets Success once the minimum
        /// length is met.
        /// </summary>
        private bool ParseErrorEntryPayload(byte[] payload)
        {
            int              bytePtr = 0;
            ErrorListEntryReply msg     = new ErrorListEntryReply();

            if (this.IsShortListEntry(payload))
            {
                this.ParserUtil.Parse(payload, ref bytePtr, ref msg.Next);
                MessageCallback.Callback(msg, ErrorCode.EarlyEnd);
                return true;
            }

            if (MessageParserDefs.PayloadLengths.ERROR_LIST_ENTRY_MIN > payload.Length)
            {
                this.LogError("Unexpected payload length.", $" Expected minimum: {MessageParserDefs.PayloadLengths.ERROR_LIST_ENTRY_MIN}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }

            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.Next);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.ErrorNr);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.AreaTypeFlags);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.Status);

            //Parse timestamp from MSB to LSB
            byte seconds = 0;
            byte minutes = 0;
            byte hours   = 0;
            byte days    = 0;
            byte months  = 0;
            byte years   = 0;
            // Read in wire order seconds, minutes, hours, day, month, year; the year byte is an
            // offset from 2000.
            this.ParserUtil.Parse(payload, ref bytePtr, ref seconds);
            this.ParserUtil.Parse(payload, ref bytePtr, ref minutes);
            this.ParserUtil.Parse(payload, ref bytePtr, ref hours);
            this.ParserUtil.Parse(payload, ref bytePtr, ref days);
            this.ParserUtil.Parse(payload, ref bytePtr, ref months);
            this.ParserUtil.Parse(payload, ref bytePtr, ref years);

            // On failure the fields are clamped and tried again. Example: day 31 in month 2 of
            // year 23 becomes 28 and the entry is stamped 2023-02-28. Minutes are never clamped,
            // so a minute of 60 or more still fails and the entry falls back to 2000-01-01
            // 00:00:00.
            if(TryCreateTimestamp(years, months, days, hours, minutes, seconds, out DateTime timestampValue))
            {
                msg.ErrorTimeStamp = timestampValue;
            }
            else 
            {
                this.Logger.Warn(string.Format("Received invalid timestamp for error log entry. Year: {0}, Month: {1}, Day: {2}, Hour: {3}, Minute: {4}, Second: {5}", years, months, days, hours, minutes, seconds));

                if (months < 1)
                {
                    months = 1;
                }
                else if (months > 12)
                {
                    months = 12;
                }

                if (days < 1)
                {
                    days = 1;
                }
                else if (days > DateTime.DaysInMonth(years + 2000, months))
                {
                    days = Convert.ToByte(DateTime.DaysInMonth(years + 2000, months));
                }

                if (hours > 23)
                {
                    hours = 23;
                }

                if (seconds > 59)
                {
                    seconds = 59;
                }

                // The second attempt uses the clamped values; if it still fails, the fixed
                // fallback date keeps ErrorTimeStamp from being left unset.
                msg.ErrorTimeStamp = TryCreateTimestamp(years, months, days, hours, minutes, seconds, out timestampValue)
                    ? timestampValue 
                    : new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Local);
            }

            // The text starts right after the six timestamp bytes, whatever happened to the
            // timestamp.
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.ErrorText);

            MessageCallback.Callback(msg, ErrorCode.Success);
            return true;
        }

        /// <summary>
        /// Turns the ArgumentOutOfRangeException of the DateTime constructor into false; the year
        /// byte maps to 2000..2255 and the time is taken as local.
        /// </summary>
        private static bool TryCreateTimestamp(byte year, byte month, byte day, byte hour, byte minute, byte second, out DateTime result)
        {
            try
            {
                result = new DateTime(year + 2000, month, day, hour, minute, second, DateTimeKind.Local);
                return true;
            }
            catch (ArgumentOutOfRangeException) { }

            result = default;
            return false;
        }

        /// <summary>
        /// The payload is a run of fixed-size entries of code and options. The group number is not
        /// sent; it is the entry's position, so three entries get groups 0, 1 and 2. An empty
        /// payload passes the check and yields an empty list with Success.
        /// </summary>
        protected virtual bool ParseBoilerConfigurationPayload(byte[] payload)
        {
            int bytePtr = 0;
            var msg     = new BoilerConfigurationReply();

            if (payload.Length % MessageParserDefs.PayloadLengths.BOILER_CONFIGURATION != 0)
            {
                this.LogError("Unexpected payload length.", $"Expected: multiple of {MessageParserDefs.PayloadLengths.BOILER_CONFIGURATION}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }
            msg.BoilerConfigurationCodes = new List<BoilerConfigurationEntry>(payload.Length / MessageParserDefs.PayloadLengths.BOILER_CONFIGURATION);

            byte group = 0;
            while (bytePtr < payload.Length)
            {
                var cfgCodeEntry = new BoilerConfigurationEntry
                {
                    Group = group
                };

                this.ParserUtil.Parse(payload, ref bytePtr, ref cfgCodeEntry.Code);
                this.ParserUtil.Parse(payload, ref bytePtr, ref cfgCodeEntry.Options);

                msg.BoilerConfigurationCodes.Add(cfgCodeEntry);
                group++;
            }

            MessageCallback.Callback(msg, ErrorCode.Success);
            return true;
        }

        /// <summary>
        /// The reply to setting a configuration must be exactly one group byte plus one
        /// configuration entry.
        /// </summary>
        protected virtual bool ParseSetBoilerConfigurationPayload(byte[] payload)
        {
            int bytePtr = 0;
            var msg     = new SetBoilerConfigurationReply();

            if (MessageParserDefs.PayloadLengths.BOILER_CONFIGURATION + 1 != payload.Length)
            {
                this.LogError("Unexpected payload length.", $"Expected: {MessageParserDefs.PayloadLengths.BOILER_CONFIGURATION + 1}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }

            BoilerConfigurationEntry cfgCodeEntry = default;

            this.ParserUtil.Parse(payload, ref bytePtr, ref cfgCodeEntry.Group);
            this.ParserUtil.Parse(payload, ref bytePtr, ref cfgCodeEntry.Code);
            this.ParserUtil.Parse(payload, ref bytePtr, ref cfgCodeEntry.Options);
            
            //Since this entry does not contain "valid" data of the new group 0 entry, it does not contain any useful data
            MessageCallback.Callback(msg, ErrorCode.Success);
            return true;
        }

        /// <summary>
        /// Reads one entry of the string parameter texts list: Next flag, list ID, value ID and
        /// text; a one-byte payload is the end marker.
        /// </summary>
        private bool ParseParameterTextEntryPayload(byte[] payload)
        {
            int bytePtr = 0;
            var msg     = new StringParameterTextsListEntryReply();

            if (this.IsShortListEntry(payload))
            {
                this.ParserUtil.Parse(payload, ref bytePtr, ref msg.Next);
                MessageCallback.Callback(msg, ErrorCode.EarlyEnd);
                return true;
            }

            if (MessageParserDefs.PayloadLengths.STRING_PARAMETER_TEXT_ENTRY_MIN > payload.Length)
            {
                this.LogError("Unexpected payload length", $"Expected: multiple of {MessageParserDefs.PayloadLengths.STRING_PARAMETER_TEXT_ENTRY_MIN}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }

            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.Next);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.ListId);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.ValueId);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.Text);

            MessageCallback.Callback(msg, ErrorCode.Success);
            return true;
        }

        /// <summary>
        /// Reads one unit text entry: Next flag, ID and text; a one-byte payload is the end marker.
        /// </summary>
        protected virtual bool ParseUnitTextEntryPayload(byte[] payload)
        {
            int bytePtr = 0;
            var msg     = new UnitTextsListEntryReply();

            if (this.IsShortListEntry(payload))
            {
                this.ParserUtil.Parse(payload, ref bytePtr, ref msg.Next);
                MessageCallback.Callback(msg, ErrorCode.EarlyEnd);
                return true;
            }

            if (MessageParserDefs.PayloadLengths.UNIT_TEXT_ENTRY_MIN > payload.Length)
            {
                this.LogError("Unexpected payload length.", $"Expected: multiple of {MessageParserDefs.PayloadLengths.UNIT_TEXT_ENTRY_MIN}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }

            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.Next);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.Id);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.Text);

            MessageCallback.Callback(msg, ErrorCode.Success);
            return true;
        }

        /// <summary>
        /// The payload is a run of raw 16-bit values; the reply holds only these values, in payload
        /// order, with no IDs attached. An empty payload passes the length check and gives an empty
        /// list.
        /// </summary>
        private bool ParseCurrentValueByIdPayload(byte[] payload)
        {
            int                 bytePtr = 0;
            var                 msg     = new CurrentValuesReply();

            if (payload.Length % MessageParserDefs.PayloadLengths.CURRENT_VALUES_BY_ID_BYTES_PER_VALUE != 0)
            {
                this.LogError("Unexpected payload length.", $"Expected: multiple of {MessageParserDefs.PayloadLengths.CURRENT_VALUES_BY_ID_BYTES_PER_VALUE}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }

            msg.RawValues = new List<CurrentValueRaw>(payload.Length / MessageParserDefs.PayloadLengths.CURRENT_VALUES_BY_ID_BYTES_PER_VALUE);

            // count only bounds the number of entries; the read position itself is advanced by
            // Parse through bytePtr.
            for (int count = 0; count < payload.Length; count += MessageParserDefs.PayloadLengths.CURRENT_VALUES_BY_ID_BYTES_PER_VALUE)
            {
                CurrentValueRaw value = default;
                this.ParserUtil.Parse(payload, ref bytePtr, ref value.Int16Value);
                msg.RawValues.Add(value);
            }

            MessageCallback.Callback(msg, ErrorCode.Success);
            return true;
        }

        /// <summary>
        /// Each entry starts with a command byte. MODE_AUTOMATIC means automatic mode, and the
        /// value follows. Any other byte is itself the manual value and the byte after it is
        /// skipped. Example: MODE_AUTOMATIC, 40 gives automatic with 40; 75, 0 gives manual with
        /// 75.
        /// </summary>
        private bool ParseAnalogOutputPayload(byte[] payload)
        {
            int                        bytePtr = 0;
            var                        msg     = new AnalogOutputValuesByIdReply();

            if (payload.Length % MessageParserDefs.PayloadLengths.ANALOG_OUTPUT_VALUES_BY_ID_BYTES_PER_VALUE != 0)
            {
                this.LogError("Unexpected payload length.", $"Expected: multiple of {MessageParserDefs.PayloadLengths.ANALOG_OUTPUT_VALUES_BY_ID_BYTES_PER_VALUE}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }

            msg.Values = new List<AnalogOutputValue>(payload.Length / MessageParserDefs.PayloadLengths.ANALOG_OUTPUT_VALUES_BY_ID_BYTES_PER_VALUE);

            for (int count = 0; count < payload.Length; count += MessageParserDefs.PayloadLengths.ANALOG_OUTPUT_VALUES_BY_ID_BYTES_PER_VALUE)
            {
                AnalogOutputValue value = default;

                byte cmd = 0;
                this.ParserUtil.Parse(payload, ref bytePtr, ref cmd);

                if (MessageParserDefs.PayloadConstants.AnalogOutputValues.MODE_AUTOMATIC == cmd)
                {
                    value.IsAutomaticMode = true;
                    this.ParserUtil.Parse(payload, ref bytePtr, ref value.Value);
                }
                else
                {
                    bytePtr++; //Second byte is always 0 since no value can be chosen (see raw protocol: 3.1.10.2)
                    value.IsAutomaticMode = false;
                    value.Value           = cmd;
                }

                msg.Values.Add(value);
            }

            MessageCallback.Callback(msg, ErrorCode.Success);
            return true;
        }

        /// <summary>
        /// Each entry starts with a command byte: AUTOMATIC is followed by the on state; OFF or ON
        /// set the state and skip the second byte. An unknown command is logged and read as OFF,
        /// yet the reply still goes out with Success.
        /// </summary>
        private bool ParseDigitalOutputPayload(byte[] payload)
        {
            int                         bytePtr = 0;
            var                         msg     = new DigitalOutputValuesByIdReply();

            if (payload.Length % MessageParserDefs.PayloadLengths.DIGITAL_OUTPUT_VALUES_BY_ID_BYTES_PER_VALUE != 0)
            {
                this.LogError("Unexpected payload length.", $"Expected: multiple of {MessageParserDefs.PayloadLengths.DIGITAL_OUTPUT_VALUES_BY_ID_BYTES_PER_VALUE}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }

            msg.Values = new List<DigitalOutputValue>(payload.Length / MessageParserDefs.PayloadLengths.DIGITAL_OUTPUT_VALUES_BY_ID_BYTES_PER_VALUE);

            for (int count = 0; count < payload.Length; count += MessageParserDefs.PayloadLengths.DIGITAL_OUTPUT_VALUES_BY_ID_BYTES_PER_VALUE)
            {
                DigitalOutputValue value = default;

                byte cmd = 0;
                this.ParserUtil.Parse(payload, ref bytePtr, ref cmd);

                if (MessageParserDefs.DigitalIOCommand.AUTOMATIC == (MessageParserDefs.DigitalIOCommand)cmd)
                {
                    value.IsAutomaticMode = true;
                    this.ParserUtil.Parse(payload, ref bytePtr, ref value.IsTurnedOn);
                }
                else
                {
                    bytePtr++; //Second byte is always 0 since no other value can be chosen (see raw protocol: 3.1.10.2)
                    value.IsAutomaticMode = false;
                    switch ((MessageParserDefs.DigitalIOCommand)cmd)
                    {
                        case MessageParserDefs.DigitalIOCommand.OFF:
                            value.IsTurnedOn      = false;
                            break;
                        case MessageParserDefs.DigitalIOCommand.ON:
                            value.IsTurnedOn      = true;
                            break;
                        default:
                            this.LogError("Invalid mode byte received.", "Received mode byte=" + StringUtils.ToHexString(cmd) + "; Setting the value to OFF.");
                            value.IsTurnedOn      = false;
                            break;
                    }
                }

                msg.Values.Add(value);
            }

            MessageCallback.Callback(msg, ErrorCode.Success);
            return true;
        }

        /// <summary>
        /// Works exactly like the digital output parser: AUTOMATIC reads the state from the next
        /// byte, ON and OFF skip it, and unknown commands are logged and read as OFF while the
        /// reply keeps Success.
        /// </summary>
        private bool ParseDigitalInputPayload(byte[] payload)
        {
            int                        bytePtr = 0;
            var                        msg     = new DigitalInputValuesReply();

            if (payload.Length % MessageParserDefs.PayloadLengths.DIGITAL_INPUT_VALUES_BY_ID_BYTES_PER_VALUE != 0)
            {
                this.LogError("Unexpected payload length.", $"Expected: multiple of {MessageParserDefs.PayloadLengths.DIGITAL_INPUT_VALUES_BY_ID_BYTES_PER_VALUE}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }

            msg.Values = new List<DigitalInputValue>(payload.Length / MessageParserDefs.PayloadLengths.DIGITAL_INPUT_VALUES_BY_ID_BYTES_PER_VALUE);

            for (int count = 0; count < payload.Length; count += MessageParserDefs.PayloadLengths.DIGITAL_INPUT_VALUES_BY_ID_BYTES_PER_VALUE)
            {
                DigitalInputValue value = default;

                byte cmd = 0;
                this.ParserUtil.Parse(payload, ref bytePtr, ref cmd);

                if (MessageParserDefs.DigitalIOCommand.AUTOMATIC == (MessageParserDefs.DigitalIOCommand)cmd)
                {
                    value.IsAutomaticMode = true;
                    this.ParserUtil.Parse(payload, ref bytePtr, ref value.IsTurnedOn);
                }
                else
                {
                    bytePtr++; //Second byte is always 0 since no other value can be chosen (see raw protocol: 3.1.10.2)
                    value.IsAutomaticMode = false;
                    switch ((MessageParserDefs.DigitalIOCommand)cmd)
                    {
                        case MessageParserDefs.DigitalIOCommand.OFF:
                            value.IsTurnedOn      = false;
                            break;
                        case MessageParserDefs.DigitalIOCommand.ON:
                            value.IsTurnedOn      = true;
                            break;
                        default:
                            this.LogError("Invalid mode byte received.", "Received mode byte=" + StringUtils.ToHexString(cmd) + "; Setting the value to OFF.");
                            value.IsTurnedOn      = false;
                            break;
                    }
                }

                msg.Values.Add(value);
            }

            MessageCallback.Callback(msg, ErrorCode.Success);
            return true;
        }

        /// <summary>
        /// The loop runs once per payload byte and reads one command byte each time. ON gives true;
        /// 0, OFF and AUTOMATIC give false; any other byte is logged and also gives false. The
        /// reply is Success in every case once the length check passes.
        /// </summary>
        protected virtual bool ParseDigitalManualOperationPayload(byte[] payload)
        {
            int                              bytePtr = 0;
            var                              msg     = new DigitalManualOperationValuesReply();

            if (payload.Length % MessageParserDefs.PayloadLengths.DIGITAL_MANUAL_OPERATION_VALUES_BY_ID_BYTES_PER_VALUE != 0)
            {
                this.LogError("Unexpected payload length.", $"Expected: multiple of {MessageParserDefs.PayloadLengths.DIGITAL_MANUAL_OPERATION_VALUES_BY_ID_BYTES_PER_VALUE}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }

            msg.Values = new List<DigitalManualOperationValue>(payload.Length / MessageParserDefs.PayloadLengths.DIGITAL_MANUAL_OPERATION_VALUES_BY_ID_BYTES_PER_VALUE);

            for (int count = 0; count < payload.Length; count++)
            {
                DigitalManualOperationValue value = default;

                byte cmd = 0;
                this.ParserUtil.Parse(payload, ref bytePtr, ref cmd);

                switch ((MessageParserDefs.DigitalIOCommand)cmd)
                {
                    case MessageParserDefs.DigitalIOCommand.ON:
                        value.IsTurnedOn      = true;
                        break;
                    case 0:
                    case MessageParserDefs.DigitalIOCommand.OFF:
                    case MessageParserDefs.DigitalIOCommand.AUTOMATIC:
                        value.IsTurnedOn      = false;
                        break;
                    default:
                        this.LogError("Invalid mode byte received.", "Received mode byte=" + StringUtils.ToHexString(cmd) + "; Setting the value to OFF.");
                        value.IsTurnedOn      = false;
                        break;
                }

                msg.Values.Add(value);
            }

            MessageCallback.Callback(msg, ErrorCode.Success);
            return true;
        }

        /// <summary>
        /// Needs the exact length; reads the parameter ID, then the raw new value.
        /// </summary>
        protected virtual bool ParseParameterChangedPayload(byte[] payload)
        {
            int bytePtr = 0;
            var msg     = new ParameterChangedReply();

            if (MessageParserDefs.PayloadLengths.PARAMETER_CHANGED != payload.Length)
            {
                this.LogError("Unexpected payload length.", $"Expected: {MessageParserDefs.PayloadLengths.PARAMETER_CHANGED}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }

            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.ParamId);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.RawValue.Value);

            MessageCallback.Callback(msg, ErrorCode.Success);
            return true;
        }

        /// <summary>
        /// A changed heating time has the same layout as a list entry, so the same parser is used,
        /// including its end marker and exact length rules.
        /// </summary>
        private bool ParseHeatingTimeChangedPayload(byte[] payload)
        {
            var returnCode = this.ParseHeatingTimeEntryPayload(payload, out HeatingTimeListEntryReply result);
            MessageCallback.Callback(result, returnCode);
            return true;
        }

        /// <summary>
        /// The payload length alone tells refusal from acceptance. The short form carries only a
        /// status byte that should be FAILED; the long form carries the method and a status that
        /// should be SUCCESS. A refused reset is still a well-formed reply, so both forms go out
        /// with ErrorCode.Success and only WasAccepted differs.
        /// </summary>
        protected virtual bool ParseResetToDefaultValuesPayload(byte[] payload)
        {
            int                   bytePtr = 0;
            var                   msg     = new SetDefaultValuesReply();

            switch (payload.Length)
            {
                case MessageParserDefs.PayloadLengths.RESET_TO_DEFAULT_VALUES_FAIL:
                    msg.WasAccepted = false;

                    byte cmdResult = 0xFF;
                    this.ParserUtil.Parse(payload, ref bytePtr, ref cmdResult);
                    if (MessageParserDefs.OperationResult.FAILED != (MessageParserDefs.OperationResult)cmdResult)
                    {
                        this.LogError("Unexpected status byte after reset command received.", "Expected: " + StringUtils.ToHexString((byte)MessageParserDefs.OperationResult.FAILED) + ", Actual: " + StringUtils.ToHexString(cmdResult));
                    }

                    MessageCallback.Callback(msg, ErrorCode.Success);
                    return true;
                case MessageParserDefs.PayloadLengths.RESET_TO_DEFAULT_VALUES_SUCCESS:
                    msg.WasAccepted = true;

                    cmdResult = 0xFF;
                    this.ParserUtil.Parse(payload, ref bytePtr, ref msg.Method);
                    this.ParserUtil.Parse(payload, ref bytePtr, ref cmdResult);
                    if (MessageParserDefs.OperationResult.SUCCESS != (MessageParserDefs.OperationResult)cmdResult)
                    {
                        this.LogError("Unexpected status byte after reset command received.", "Expected: " + StringUtils.ToHexString((byte)MessageParserDefs.OperationResult.SUCCESS) + ", Actual: " + StringUtils.ToHexString(cmdResult));
                        // A success-length payload whose status byte is not SUCCESS is reported as
                        // not accepted.
                        msg.WasAccepted = false;
                    }

                    MessageCallback.Callback(msg, ErrorCode.Success);
                    return true;
                default:
                    this.LogError("Unexpected payload length.", $"Expected: {MessageParserDefs.PayloadLengths.RESET_TO_DEFAULT_VALUES_FAIL} or {MessageParserDefs.PayloadLengths.RESET_TO_DEFAULT_VALUES_SUCCESS}, Actual: {payload.Length}");
                    MessageCallback.Callback(msg, ErrorCode.FormatError);
                    return false;
            }
        }

        /// <summary>
        /// After the two state fields comes one text holding the system state text and the boiler
        /// state text separated by ';'. Example: "Heating;Ready" sets them to "Heating" and
        /// "Ready". Without a ';' both texts stay unset but the reply still has Success.
        /// </summary>
        private bool ParseBoilerAndSystemStatusPayload(byte[] payload)
        {
            int bytePtr = 0;
            var msg     = new BoilerAndSystemConditionReply();

            if (MessageParserDefs.PayloadLengths.BOILER_AND_SYSTEM_CONDITION_MIN > payload.Length)
            {
                this.LogError("Unexpected payload length.", $"Expected minimum: {MessageParserDefs.PayloadLengths.BOILER_AND_SYSTEM_CONDITION_MIN}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }

            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.SystemState);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.BoilerState);

            string texts = "";
            this.ParserUtil.Parse(payload, ref bytePtr, ref texts);
            if (!texts.Contains(';', StringComparison.Ordinal))
            {
                this.LogError("Expected state texts parameter to contain a ';' but it did not.", "State texts='" + texts + "'");
                MessageCallback.Callback(msg, ErrorCode.Success);
                return true;
            }

            // With more than two parts, such as "A;B;C", only "A" and "B" are used after the
            // warning.
            var stateTexts = texts.Split(';');
            if (stateTexts.Length != 2)
            {
                this.LogWarning($"Unexpected number of state texts: Expected 2, Actual: {stateTexts.Length}", "State texts='" + texts + "'");
            }

            if (0 != stateTexts.Length)
            {
                msg.SystemStateText = stateTexts[0];
            }

            if (1 < stateTexts.Length)
            {
                msg.BoilerStateText = stateTexts[1];
            }

            MessageCallback.Callback(msg, ErrorCode.Success);
            return true;
        }

        /// <summary>
        /// Fields sit at fixed offsets: bytes 0 to 3 are the BCD version parts, 4 to 8 second,
        /// minute, hour, day and month, and 10 the year offset from 2000; byte 9 is not read. The
        /// full form adds the release date from byte 11. A date out of range makes the DateTime
        /// constructor throw, which ParseFrame catches and logs, and the callback is then not
        /// called.
        /// </summary>
        private bool ParseVersionAndSystemTimePayload(byte[] payload)
        {
            var msg = new VersionAndSystemTimeReply();

            if (MessageParserDefs.PayloadLengths.SYSTEM_TIME_AND_VERSION_SHORT != payload.Length
                && MessageParserDefs.PayloadLengths.SYSTEM_TIME_AND_VERSION_FULL != payload.Length)
            {
                this.LogError("Unexpected payload length.", $"Expected: {MessageParserDefs.PayloadLengths.SYSTEM_TIME_AND_VERSION_SHORT} or {MessageParserDefs.PayloadLengths.SYSTEM_TIME_AND_VERSION_FULL}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }

            int second     = payload[4];
            int minute     = payload[5];
            int hour       = payload[6];
            int day        = payload[7];
            int month      = payload[8];
            int systemYear = payload[10] + 2000;
            msg.SystemTime = new DateTime(systemYear, month, day, hour, minute, second, DateTimeKind.Local);

            DateTime? version_release_date = null;
            if (payload.Length == MessageParserDefs.PayloadLengths.SYSTEM_TIME_AND_VERSION_FULL)
            {
                // The ErrorCode of the release date parser is not checked; any failure leaves the
                // date null and the version is built without it.
                this.ParseVersionReleaseDate(payload.Skip(11).ToArray(), out version_release_date);
            }

            if (version_release_date != null)
            {
                // Each BCD byte stands for two decimal digits, so 0x12 becomes 12.
                msg.Version = new Version((int)MessageParserUtil.ConvertBcdToDecimal(payload[0]), (int)MessageParserUtil.ConvertBcdToDecimal(payload[1]), (int)MessageParserUtil.ConvertBcdToDecimal(payload[2]), (int)MessageParserUtil.ConvertBcdToDecimal(payload[3]), (DateTime)version_release_date);
            }
            else
            {
                msg.Version = new Version((int)MessageParserUtil.ConvertBcdToDecimal(payload[0]), (int)MessageParserUtil.ConvertBcdToDecimal(payload[1]), (int)MessageParserUtil.ConvertBcdToDecimal(payload[2]), (int)MessageParserUtil.ConvertBcdToDecimal(payload[3]));
            }

            MessageCallback.Callback(msg, ErrorCode.Success);
            return true;
        }

        /// <summary>
        /// The release date must be exactly RELEASE_DATE_BYTES_COUNT bytes. Each non-digit
        /// character of the text is turned into '.', then the result is parsed as dd.MM.yy.
        /// Example: "12/03/21" becomes "12.03.21", i.e. 12 March 2021. Only a wrong length returns
        /// FormatError; an unparsable text gives a null date with Success.
        /// </summary>
        protected virtual ErrorCode ParseVersionReleaseDate(byte[] payload, out DateTime? releaseDate)
        {
            if (payload.Length != MessageParserDefs.PayloadConstants.SoftwareVersion.RELEASE_DATE_BYTES_COUNT)
            {
                this.LogError("Unexpected payload length.", $"Expected: {MessageParserDefs.PayloadConstants.SoftwareVersion.RELEASE_DATE_BYTES_COUNT}, Actual: {payload.Length}");
                releaseDate = null;
                return ErrorCode.FormatError;
            }

            string releaseDateString = "";
            int payloadPointer       = 0;
            this.ParserUtil.Parse(payload, ref payloadPointer, ref releaseDateString);

            string cleanedString = Regex.Replace(releaseDateString, @"[^0-9]", ".");

            try
            {
                releaseDate = DateTime.ParseExact(cleanedString, "dd.MM.yy", CultureInfo.InvariantCulture);
            }
            catch (FormatException exc)
            {
                releaseDate = null;
                this.LogError("Failed to parse release date string '" + releaseDateString + "'.", exc.Message);
            }

            return ErrorCode.Success;
        }

        /// <summary>
        /// Every run of digits in the version text becomes one version part, with missing parts set
        /// to 0. Example: "V2.10.3" gives 2.10.3.0. An empty or whitespace text gives ZeroVersion.
        /// A run too large for an int becomes 0. There is no length check.
        /// </summary>
        protected virtual bool ParseTouchVersionPayload(byte[] payload)
        {
            int  bytePtr = 0;
            var  msg     = new TouchVersionReply();

            string versionString = "";
            this.ParserUtil.Parse(payload, ref bytePtr, ref versionString);

            if (string.IsNullOrWhiteSpace(versionString))
            {
                msg.Version = Version.ZeroVersion;
            }
            else
            {
                var versionPartsStr = new Regex(@"\d+");

                int[] versionParts = versionPartsStr.Matches(versionString).Select(m =>
                {
                    bool numParsed = int.TryParse(m.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int num);
                    return numParsed ? num : 0;
                }).ToArray();

                // A text with no digits at all leaves Version unset and is still reported with
                // Success and a true result.
                if (0 == versionParts.Length)
                {
                    MessageCallback.Callback(msg, ErrorCode.Success);
                    this.LogError("Failed to parse touch version.", "Version string='" + versionString + "'");
                    return true;
                }

                int major      = versionParts.Length > 0 ? versionParts[0] : 0;
                int minor      = versionParts.Length > 1 ? versionParts[1] : 0;
                int build      = versionParts.Length > 2 ? versionParts[2] : 0;
                int revision   = versionParts.Length > 3 ? versionParts[3] : 0;
                msg.Version = new Version(major, minor, build, revision);
            }

            MessageCallback.Callback(msg, ErrorCode.Success);
            return true;
        }

        /// <summary>
        /// Needs the exact length; the whole payload is read as the status field.
        /// </summary>
        protected virtual bool ParseVisualizationStatusFlagPayload(byte[] payload)
        {
            int bytePtr = 0;
            var msg     = new VisualizationStatusFlagReply();

            if (MessageParserDefs.PayloadLengths.VISUALIZATION_STATUS_FLAG != payload.Length)
            {
                this.LogError("Unexpected payload length.", $"Expected: {MessageParserDefs.PayloadLengths.VISUALIZATION_STATUS_FLAG}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }

            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.Status);
            
            MessageCallback.Callback(msg, ErrorCode.Success);
            return true;
        }

        /// <summary>
        /// Two lengths are accepted; the longer one adds the SAP equipment number after the
        /// customer and boiler numbers, and IncludesEquipmentNumberSap tells the receiver which
        /// form arrived.
        /// </summary>
        protected virtual bool ParseCustomerAndBoilerDataPayload(byte[] payload)
        {
            int bytePtr = 0;
            var msg     = new CustomerAndBoilerDataReply();

            if (MessageParserDefs.PayloadLengths.CUSTOMER_BOILER_DATA != payload.Length
                && MessageParserDefs.PayloadLengths.CUSTOMER_BOILER_DATA_INCLUSIVE_SAP != payload.Length)
            {
                this.LogError("Unexpected payload length.", $"Expected: {MessageParserDefs.PayloadLengths.CUSTOMER_BOILER_DATA} or {MessageParserDefs.PayloadLengths.CUSTOMER_BOILER_DATA_INCLUSIVE_SAP}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }

            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.CustomerNumber);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.BoilerNumber);

            if (MessageParserDefs.PayloadLengths.CUSTOMER_BOILER_DATA_INCLUSIVE_SAP == payload.Length)
            {
                this.ParserUtil.Parse(payload, ref bytePtr, ref msg.EquipmentNumberSap);
                msg.IncludesEquipmentNumberSap = true;
            }
            else
            {
                msg.IncludesEquipmentNumberSap = false;
            }

            MessageCallback.Callback(msg, ErrorCode.Success);
            return true;
        }

        /// <summary>
        /// The payload must be exactly one byte, the language.
        /// </summary>
        protected virtual bool ParseSetTextsLanguagePayload(byte[] payload)
        {
            const byte NUMBER_OF_REQUESTED_LANGUAGE_BYTES = 1;

            int bytePtr = 0;
            var msg     = new SetRequestedTextsLanguageReply();

            if (NUMBER_OF_REQUESTED_LANGUAGE_BYTES != payload.Length)
            {
                this.LogError("Unexpected payload length.", $"Expected: {NUMBER_OF_REQUESTED_LANGUAGE_BYTES}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }

            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.Language);

            MessageCallback.Callback(msg, ErrorCode.Success);
            return true;
        }

        /// <summary>
        /// Needs the exact length; reads the language, then whether the change succeeded.
        /// </summary>
        private bool ParseSetControllerLanguagePayload(byte[] payload)
        {
            int bytePtr = 0;
            var msg     = new SetControllerLanguageReply();

            if (MessageParserDefs.PayloadLengths.SET_BOILER_CONTROLLER_LANGUAGE != payload.Length)
            {
                this.LogError("Unexpected payload length.", $"Expected: {MessageParserDefs.PayloadLengths.SET_BOILER_CONTROLLER_LANGUAGE}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }

            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.Language);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.WasSuccessful);

            MessageCallback.Callback(msg, ErrorCode.Success);
            return true;
        }

        /// <summary>
        /// Needs the exact length; reads only the permission.
        /// </summary>
        protected virtual bool ParseGetAccessRightsPayload(byte[] payload)
        {
            int bytePtr = 0;
            var msg     = new GetAccessRightsReply();

            if (MessageParserDefs.PayloadLengths.GET_ACCESS_RIGHTS != payload.Length)
            {
                this.LogError("Unexpected payload length.", $"Expected: {MessageParserDefs.PayloadLengths.GET_ACCESS_RIGHTS}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }

            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.Permission);

            MessageCallback.Callback(msg, ErrorCode.Success);
            return true;
        }

        /// <summary>
        /// The callback always gets Success once the length matches, but the method returns false
        /// when the state reads as 0, so ParseFrame logs a failed payload for a refused request.
        /// </summary>
        private bool ParseTurnBoilerOnOffPayload(byte[] payload)
        {
            int bytePtr = 0;
            var msg     = new BoilerRemoteControlReply();

            if (MessageParserDefs.PayloadLengths.BOILER_REMOTE_CONTROL != payload.Length)
            {
                this.LogError("Unexpected payload length.", $"Expected: {MessageParserDefs.PayloadLengths.BOILER_REMOTE_CONTROL}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }

            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.SystemState);
            MessageCallback.Callback(msg, ErrorCode.Success);
            return (UInt16)msg.SystemState != 0U; //If the request failed the state will be identified as "Unknown"
        }

        /// <summary>
        /// Needs the exact length; reads whether a change was attempted, then the state. An Unknown
        /// state is sent with FormatError and returns false, so callback and ParseFrame see the
        /// same outcome.
        /// </summary>
        protected virtual bool ParseHeatingCircuitStatePayload(byte[] payload)
        {
            int bytePtr = 0;
            var msg     = new HeatingCircuitStateReply();

            if (MessageParserDefs.PayloadLengths.HEATING_CIRCUIT_STATE != payload.Length)
            {
                this.LogError("Unexpected payload length.", $"Expected: {MessageParserDefs.PayloadLengths.HEATING_CIRCUIT_STATE}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }

            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.ChangeWasAttempted);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.State);

            MessageCallback.Callback(msg, msg.State == HeatingCircuitState.Unknown ? ErrorCode.FormatError : ErrorCode.Success);

            return msg.State != HeatingCircuitState.Unknown;
        }

        /// <summary>
        /// Same rules as the heating circuit parser: exact length, change flag then state, and an
        /// Unknown state counts as FormatError and returns false.
        /// </summary>
        protected virtual bool ParseWaterBoilerStatePayload(byte[] payload)
        {
            int bytePtr = 0;
            var msg     = new WaterBoilerStateReply();

            if (MessageParserDefs.PayloadLengths.WATER_BOILER_STATE != payload.Length)
            {
                this.LogError("Unexpected payload length.", $"Expected: {MessageParserDefs.PayloadLengths.WATER_BOILER_STATE}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }

            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.WasChangeAttempted);
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.State);
            MessageCallback.Callback(msg, msg.State == WaterBoilerState.Unknown ? ErrorCode.FormatError : ErrorCode.Success);

            return msg.State != WaterBoilerState.Unknown;
        }

        /// <summary>
        /// The payload is one text matched exactly and case-sensitively against the listed
        /// confirmations, with or without a trailing ';'. Anything else, including a text differing
        /// only in spacing or case, gives IsEnabled false and FormatError. There is no length
        /// check.
        /// </summary>
        protected virtual bool ParseSetForcingPayload(byte[] payload)
        {
            int bytePtr = 0;
            var msg     = new SetForcingReply();

            string forcingCommand = "";
            this.ParserUtil.Parse(payload, ref bytePtr, ref forcingCommand);

            var errorCode = ErrorCode.Success;

            switch (forcingCommand)
            {
                case "OK;TEST STOP":
                case "OK;TEST STOPP;":
                case "OK;TEST STOP;":
                    msg.IsEnabled = false;
                    break;
                case "OK;TEST START":
                case "OK;TEST START;":
                    msg.IsEnabled = true;
                    break;
                default:
                    this.LogError("Unexpected forcing text command value.", "Received text command='" + forcingCommand + "'. Setting forcing enabled to FALSE.");
                    msg.IsEnabled = false;
                    errorCode     = ErrorCode.FormatError;
                    break;
            }

            MessageCallback.Callback(msg, errorCode);
            
            return ErrorCode.Success == errorCode;
        }

        /// <summary>
        /// Only the first byte is read, so bytes beyond the minimum length are ignored. AUTOMATIC
        /// sets automatic mode and leaves IsTurnedOn at its default; ON and OFF set the state; any
        /// other byte is FormatError.
        /// </summary>
        protected virtual bool ParseSetDigitalOutputPayload(byte[] payload)
        {
            int bytePtr = 0;
            var msg     = new SetDigitalOutputReply();

            if (MessageParserDefs.PayloadLengths.SET_DIGITAL_OUTPUT_MIN > payload.Length)
            {
                this.LogError("Unexpected payload length.", $"Expected minimum: {MessageParserDefs.PayloadLengths.SET_DIGITAL_OUTPUT_MIN}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }

            byte modeB = 0;
            this.ParserUtil.Parse(payload, ref bytePtr, ref modeB);

            msg.Value.IsAutomaticMode = ((MessageParserDefs.DigitalIOCommand)modeB == MessageParserDefs.DigitalIOCommand.AUTOMATIC);
            if (!msg.Value.IsAutomaticMode)
            {
                switch ((MessageParserDefs.DigitalIOCommand)modeB)
                {
                    case MessageParserDefs.DigitalIOCommand.OFF:
                        msg.Value.IsTurnedOn = false;
                        break;
                    case MessageParserDefs.DigitalIOCommand.ON:
                        msg.Value.IsTurnedOn = true;
                        break;
                    default:
                        this.LogError("Invalid mode byte.", "Received mode byte=" + StringUtils.ToHexString(modeB));
                        MessageCallback.Callback(msg, ErrorCode.FormatError);
                        return false;
                }
            }

            MessageCallback.Callback(msg, ErrorCode.Success);
            return true;
        }

        /// <summary>
        /// Same rules as the digital output reply: only the first byte counts, AUTOMATIC leaves
        /// IsTurnedOn at its default, and unknown mode bytes are FormatError.
        /// </summary>
        protected virtual bool ParseSetDigitalInputPayload(byte[] payload)
        {
            int bytePtr = 0;
            var msg     = new SetDigitalInputReply();

            if (MessageParserDefs.PayloadLengths.SET_DIGITAL_INPUT_MIN > payload.Length)
            {
                this.LogError("Unexpected payload length.", $"Expected minimum: {MessageParserDefs.PayloadLengths.SET_DIGITAL_INPUT_MIN}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }

            byte modeB = 0;
            this.ParserUtil.Parse(payload, ref bytePtr, ref modeB);

            msg.Value.IsAutomaticMode = ((MessageParserDefs.DigitalIOCommand)modeB == MessageParserDefs.DigitalIOCommand.AUTOMATIC);
            if (!msg.Value.IsAutomaticMode)
            {
                switch ((MessageParserDefs.DigitalIOCommand)modeB)
                {
                    case MessageParserDefs.DigitalIOCommand.OFF:
                        msg.Value.IsTurnedOn = false;
                        break;
                    case MessageParserDefs.DigitalIOCommand.ON:
                        msg.Value.IsTurnedOn = true;
                        break;
                    default:
                        this.LogError("Invalid mode byte.", "Received mode byte=" + StringUtils.ToHexString(modeB));
                        MessageCallback.Callback(msg, ErrorCode.FormatError);
                        return false;
                }
            }

            MessageCallback.Callback(msg, ErrorCode.Success);
            return true;
        }

        /// <summary>
        /// Only the first byte is read. The automatic marker is tested before the range, so it is
        /// taken as automatic even if it would also fit the manual range.
        /// </summary>
        protected virtual bool ParseSetAnalogOutputPayload(byte[] payload)
        {
            int bytePtr = 0;
            var msg     = new SetAnalogOutputReply();

            if (MessageParserDefs.PayloadLengths.SET_ANALOG_OUTPUT_MIN > payload.Length)
            {
                this.LogError("Unexpected payload length.", $"Expected minimum: {MessageParserDefs.PayloadLengths.SET_ANALOG_OUTPUT_MIN}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }

            byte modeB = 0;
            this.ParserUtil.Parse(payload, ref bytePtr, ref modeB);

            // The mode byte is either the automatic marker or a manual percentage from 0 to
            // SetAnalogOutput.MANUAL_MAX. Any other value is rejected.
            if (MessageParserDefs.PayloadConstants.AnalogOutputValues.MODE_AUTOMATIC == modeB)
            {
                msg.IsAutomaticMode = true;
            }
            else if (MessageParserDefs.PayloadConstants.SetAnalogOutput.MANUAL_MAX >= modeB)
            {
                msg.IsAutomaticMode  = false;
                msg.ValuePercentage = modeB;
            }
            else
            {
                this.LogError("Invalid mode byte.", "Received mode byte=" + StringUtils.ToHexString(modeB));
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }

            MessageCallback.Callback(msg, ErrorCode.Success);
            return true;
        }

        /// <summary>
        /// Only ON and OFF are accepted here; AUTOMATIC and every other byte give FormatError,
        /// which differs from ParseDigitalManualOperationPayload where AUTOMATIC reads as off.
        /// </summary>
        protected virtual bool ParseSetManualOperationVariablePayload(byte[] payload)
        {
            int                              bytePtr = 0;
            var                              msg     = new SetManualOperationReply();

            if (MessageParserDefs.PayloadLengths.SET_MANUAL_OPERATION_VARIABLE_MIN > payload.Length)
            {
                this.LogError("Unexpected payload length.", $"Expected minimum: {MessageParserDefs.PayloadLengths.SET_MANUAL_OPERATION_VARIABLE_MIN}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }

            byte cmd = 0;
            this.ParserUtil.Parse(payload, ref bytePtr, ref cmd);

            switch ((MessageParserDefs.DigitalIOCommand)cmd)
            {
                case MessageParserDefs.DigitalIOCommand.ON:
                    msg.Value.IsTurnedOn = true;
                    break;
                case MessageParserDefs.DigitalIOCommand.OFF:
                    msg.Value.IsTurnedOn = false;
                    break;
                default:
                    this.LogError("Invalid mode byte." + StringUtils.ToHexString(cmd), null);
                    MessageCallback.Callback(msg, ErrorCode.FormatError);
                    return false;
            }

            MessageCallback.Callback(msg, ErrorCode.Success);
            return true;
        }

        /// <summary>
        /// The first byte picks a sub-command and the remaining bytes go to its parser, which sends
        /// the reply itself. A short payload or an unknown sub-command is only logged and returns
        /// false; the callback is not called then.
        /// </summary>
        private bool ParseExternalDisplayFunctionsPayload(byte[] payload)
        {
            if (MessageParserDefs.PayloadLengths.EXTERNAL_FUNCTION_MIN > payload.Length)
            {
                this.LogError("Unexpected payload length.", $"Expected min: {MessageParserDefs.PayloadLengths.EXTERNAL_FUNCTION_MIN}, Actual: {payload.Length}.");
                return false;
            }

            byte subCommand = 0;
            int  bytePtr    = 0;

            this.ParserUtil.Parse(payload, ref bytePtr, ref subCommand);
            if (MessageParserDefs.PayloadConstants.ExternalFunctions.SUB_COMMAND_ACK_ERROR != subCommand
                && MessageParserDefs.PayloadConstants.ExternalFunctions.SUB_COMMAND_TRIGGER_BUTTON != subCommand
                && MessageParserDefs.PayloadConstants.ExternalFunctions.SUB_COMMAND_BOILER_RELEASE_CODE != subCommand)
            {
                this.LogError("Unknown sub-command byte.", "Received sub-command byte=" + StringUtils.ToHexString(subCommand));
                return false;
            }
            // bytePtr is 1 here, so the sub-command parser gets everything after the sub-command
            // byte.
            byte[] subCommandPayload = payload.Skip(bytePtr).ToArray();

            ErrorCode result;
            switch (subCommand)
            {
                case MessageParserDefs.PayloadConstants.ExternalFunctions.SUB_COMMAND_ACK_ERROR:
                    result = this.ParseExternalDisplayFunctionAcknowledgeError(subCommandPayload);
                    break;
                case MessageParserDefs.PayloadConstants.ExternalFunctions.SUB_COMMAND_TRIGGER_BUTTON:
                    result = this.ParseExternalDisplayFunctionTriggerButton(subCommandPayload);
                    break;
                case MessageParserDefs.PayloadConstants.ExternalFunctions.SUB_COMMAND_BOILER_RELEASE_CODE:
                    result = this.ParseExternalDisplayFunctionSetBoilerReleaseCode(subCommandPayload);
                    break;
                default:
                    //Should be prevented by checks before
                    result = ErrorCode.UnknownError;
                    break;
            }

            return result == ErrorCode.Success;
        }

        /// <summary>
        /// Needs the exact length; reads only the error ID.
        /// </summary>
        private ErrorCode ParseExternalDisplayFunctionAcknowledgeError(byte[] payload)
        {
            int                                  bytePtr = 0;
            var                                  msg     = new AcknowledgeErrorReply();

            if (MessageParserDefs.PayloadLengths.EXTERNAL_FUNCTION_ACKNOWLEDGE_ERROR != payload.Length)
            {
                this.LogError("Unexpected payload length for sub-command.", $"Expected: {MessageParserDefs.PayloadLengths.EXTERNAL_FUNCTION_ACKNOWLEDGE_ERROR}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return ErrorCode.FormatError;
            }

            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.ErrorId);

            MessageCallback.Callback(msg, ErrorCode.Success);
            return ErrorCode.Success;
        }

        /// <summary>
        /// A button function of 0 is treated as unknown and reported with FormatError.
        /// </summary>
        private ErrorCode ParseExternalDisplayFunctionTriggerButton(byte[] payload)
        {
            int                                  bytePtr = 0;
            var                                  msg     = new TriggerMasterDisplayButtonReply();

            if (MessageParserDefs.PayloadLengths.EXTERNAL_FUNCTION_TRIGGER_BUTTON != payload.Length)
            {
                this.LogError("Unexpected payload length for sub-command.", $"Expected: {MessageParserDefs.PayloadLengths.EXTERNAL_FUNCTION_TRIGGER_BUTTON}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return ErrorCode.FormatError;
            }

            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.Function);

            if (UInt16.MinValue == (UInt16)msg.Function)
            {
                this.LogError("Unknown button function for trigger master display button message.");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return ErrorCode.FormatError;
            }

            MessageCallback.Callback(msg, ErrorCode.Success);
            return ErrorCode.Success;
        }

        /// <summary>
        /// A code read as Unknown is reported with FormatError.
        /// </summary>
        private ErrorCode ParseExternalDisplayFunctionSetBoilerReleaseCode(byte[] payload)
        {
            int                                  bytePtr = 0;
            var                                  msg     = new SetBoilerReleaseReply();

            if (MessageParserDefs.PayloadLengths.EXTERNAL_FUNCTION_BOILER_RELEASE_CODE != payload.Length)
            {
                this.LogError("Unexpected payload length for sub-command.", $"Expected: {MessageParserDefs.PayloadLengths.EXTERNAL_FUNCTION_BOILER_RELEASE_CODE}, Actual: {payload.Length}");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return ErrorCode.FormatError;
            }

            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.Code);

            if (msg.Code == BoilerReleaseCode.Unknown)
            {
                this.LogError("Unknown boiler release code value.");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return ErrorCode.FormatError;
            }

            MessageCallback.Callback(msg, ErrorCode.Success);
            return ErrorCode.Success;
        }

        /// <summary>
        /// Used for GetCounterArray frames while the counter-array flag is set. The mappings list
        /// is attached to the reply before it is filled, so the reply sees every mapping added in
        /// the loop below.
        /// </summary>
        protected virtual bool ParseCounterArrayPayload(byte[] payload)
        {
            int bytePtr = 0;

            var mappings = new List<(byte, short)>();
            var msg = new GetCountersArrayReply
            {
                IdMappings = mappings,
            };

            // Each entry is a raw ID followed by an internal ID. The payload must be a whole
            // multiple of the entry size. An empty payload passes this check, is logged as a
            // warning below, and is still reported as Success.
            if (0 != payload.Length % MessageParserDefs.PayloadLengths.COUNTER_ARRAY_MULTIPLE_OF)
            {
                this.LogError("Unexpected payload length.", $"Expected a multiple of: {MessageParserDefs.PayloadLengths.COUNTER_ARRAY_MULTIPLE_OF}, Actual: {payload.Length}.");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }

            while (bytePtr < payload.Length)
            {
                byte internalId = 0;
                short rawId     = 0;
                // The raw ID comes first in the payload, even though each mapping is stored as
                // (internal ID, raw ID).
                this.ParserUtil.Parse(payload, ref bytePtr, ref rawId);
                this.ParserUtil.Parse(payload, ref bytePtr, ref internalId);
                mappings.Add((internalId, rawId));
            }

            if (mappings.Count == 0)
            {
                Logger.Warn("Received internal counter array without any content.");
            }

            MessageCallback.Callback(msg, ErrorCode.Success);
            return true;
        }

        /// <summary>
        /// Used for GetCounterArray frames while the counter-array flag is clear. Needs the exact
        /// length; the reply is sent with Success whether or not the controller reports the change
        /// as successful.
        /// </summary>
        protected virtual bool ParseSetCounterValuePayload(byte[] payload)
        {
            int bytePtr = 0;
            var msg     = new SetInternalCounterReply();

            if (payload.Length != MessageParserDefs.PayloadLengths.SET_COUNTER)
            {
                this.LogError("Unexpected payload length.", $"Expected {MessageParserDefs.PayloadLengths.SET_COUNTER}, Actual: {payload.Length}.");
                MessageCallback.Callback(msg, ErrorCode.FormatError);
                return false;
            }
            
            this.ParserUtil.Parse(payload, ref bytePtr, ref msg.WasSuccessful);

            MessageCallback.Callback(msg, ErrorCode.Success);
            return true;
        }
        #endregion



        #region Log Helpers

        /// <summary>
        /// Goes through ParserUtil, which ParseFramePayload has given the current message ID
        /// through SetLoggingInfo.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void LogError(string reason, string additionalInfo = null) => this.ParserUtil.LogError(reason, additionalInfo);

        /// <summary>
        /// Goes through ParserUtil in the same way as LogError.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void LogWarning(string reason, string additionalInfo = null) => this.ParserUtil.LogWarning(reason, additionalInfo);
        #endregion
    }
}
