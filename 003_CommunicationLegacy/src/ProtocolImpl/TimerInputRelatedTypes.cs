/*
 * Plain value structs carry the parsed contents of boiler protocol messages and the IDs sent in
 * requests. List entry replies (info texts, error log, boiler configuration, string parameter
 * texts, unit texts) each hold a Next flag, and HasFurtherEntries reads it to tell whether another
 * entry follows in the same reply. Value replies wrap a nullable list kept in the order the values
 * arrived, and their ToString walks that list line by line for logging. Equality on the list
 * entries compares only their content fields, so Next never decides whether two entries match,
 * which lets parsed entries be compared against expected data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;

namespace Communication.Legacy.ProtocolImpl
{
    /// <summary>
    /// Info text entry keyed by a two-byte Id. Next is left out of serialization, Equals and
    /// GetHashCode, so an entry read in the middle of a list equals the same entry read as the last
    /// one.
    /// </summary>
    [Serializable]
    internal struct InfoTextListEntryReply : IListEntry, IEquatable<InfoTextListEntryReply>
    {
        [NonSerialized] public NextEntry Next;
        public short Id;
        public string Text;

        /// <summary>
        /// True only for NextEntry.Yes. Any other value, including a byte outside the enum that was
        /// cast into it, marks this entry as the last of the list.
        /// </summary>
        public bool HasFurtherEntries()
        {
            return Next == NextEntry.Yes;
        }

        public bool Equals(InfoTextListEntryReply other)
        {
            // String == compares ordinally and treats two null texts as equal, so two entries with
            // null Text and the same Id match.
            return Id == other.Id && Text == other.Text;
        }

        /// <inheritdoc />
        public override bool Equals(object? obj)
        {
            if (obj is not InfoTextListEntryReply c)
            {
                return false;
            }

            return Equals(c);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Combines exactly the two fields that Equals compares, so equal entries always
            // produce equal hash codes.
            return HashCode.Combine(Id, Text);
        }
    }

    /// <summary>
    /// Error log entry. Unlike the other list entries it defines no equality of its own, so
    /// comparisons fall back to the default field-by-field struct equality, which includes Next.
    /// </summary>
    internal struct ErrorListEntryReply : IListEntry
    {
        public NextEntry Next;
        public short ErrorNr;
        public AreaTypeFlags AreaTypeFlags;
        public ErrorEvent Status;
        public DateTime ErrorTimeStamp;
        public string? ErrorText;

        /// <summary>
        /// Returns a copy that takes over every field and replaces only ErrorTimeStamp. The entry
        /// it is called on is left unchanged, so the caller must use the returned value.
        /// </summary>
        public ErrorListEntryReply ManipulateTimestamp(DateTime timestamp)
        {
            return new ErrorListEntryReply
            {
                Next = this.Next,
                ErrorNr = this.ErrorNr,
                AreaTypeFlags = this.AreaTypeFlags,
                Status = this.Status,
                ErrorTimeStamp = timestamp,
                ErrorText = this.ErrorText
            };
        }

        /// <summary>
        /// Same rule as the other list entries: only NextEntry.Yes means another entry follows.
        /// </summary>
        public bool HasFurtherEntries()
        {
            return Next == NextEntry.Yes;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // Log text that includes Next and the optional ErrorText; a null ErrorText prints as
            // empty.
            return "ErrorListEntryReply: " +
                            $"{nameof(Next)}={Next}, " +
                            $"{nameof(ErrorNr)}={ErrorNr}, " +
                            $"{nameof(AreaTypeFlags)}={AreaTypeFlags}, " +
                            $"{nameof(Status)}={Status}, " +
                            $"{nameof(ErrorTimeStamp)}={ErrorTimeStamp}, " +
                            $"ErrorText={ErrorText}";
        }
    }

    /// <summary>
    /// Represents an entry in the boiler configuration list from the message <see cref="MessageBuilder.BoilerConfigurationListMessage"/>.
    /// </summary>
    internal struct BoilerConfigurationEntry : IListEntry
    {
        /// <summary>
        /// Indicates if <b>other</b> entries are contained in the list reply message.
        /// </summary>
        public NextEntry NextEntry;

        /// <summary>
        /// The code specifying the group the boiler config entry belongs to (e.g. boiler settings or env limitation).
        /// </summary>
        public byte Group;

        /// <summary>
        /// A bitmask for the the value specified in payload (contained e.g. in <see cref="Options"/>).
        /// </summary>
        public uint Code;

        /// <summary>
        /// An option describing a boiler setup that gets released with the value specified in <see cref="Code"/>.
        /// </summary>
        public uint Options;

        /// <inheritdoc />
        public bool HasFurtherEntries()
        {
            return NextEntry == NextEntry.Yes;
        }

        /// <summary>
        /// Compares Group, Code and Options only, so NextEntry plays no part, matching GetHashCode
        /// below. A boxed value of any other type, or null, gives false.
        /// </summary>
        public override bool Equals(object? obj)
        {
            if (obj is not BoilerConfigurationEntry c)
            {
                return false;
            }

            return Code == c.Code && Options == c.Options && Group == c.Group;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            return HashCode.Combine(Group, Code, Options);
        }

        /// <summary>
        /// Both operators delegate to Equals, so they also ignore NextEntry.
        /// </summary>
        public static bool operator ==(BoilerConfigurationEntry left, BoilerConfigurationEntry right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(BoilerConfigurationEntry left, BoilerConfigurationEntry right)
        {
            return !left.Equals(right);
        }

        public override string ToString()
        {
            return $"{nameof(BoilerConfigurationEntry)}: {nameof(Group)}={Group}, {nameof(Code)}={Code}, {nameof(Options)}={Options}";
        }
    }


    
    /// <summary>
    /// String parameter text entry addressed by the pair ListId and ValueId. As with the info
    /// texts, Next is neither serialized nor compared.
    /// </summary>
    [Serializable]
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes",
        Justification = "Equals is implemented for test data usage." +
                        "Performance is not an issue, since size of struct is smaller than two byte. Therefore" +
                        "parameter will be passed by value instead of reference. Fix not needed")]
    internal struct StringParameterTextsListEntryReply : IListEntry, IEquatable<StringParameterTextsListEntryReply>
    {
        [NonSerialized] public NextEntry Next;
        public short ListId;
        public short ValueId;
        public string Text;

        public bool HasFurtherEntries()
        {
            return Next == NextEntry.Yes;
        }

        /// <summary>
        /// The IDs are checked first, so entries with different IDs return before any string work.
        /// The texts then match when both are null, or when both are non-null and ordinally equal;
        /// a null Text never equals an empty one.
        /// </summary>
        public bool Equals(StringParameterTextsListEntryReply other)
        {
            var areIdsEqual = ListId == other.ListId && ValueId == other.ValueId;
            if (!areIdsEqual)
            {
                return false;
            }

            if (Text == null && other.Text == null)
            {
                return true;
            }

            return Text != null && other.Text != null && Text.Equals(other.Text, StringComparison.Ordinal);
        }

        /// <inheritdoc />
        public override bool Equals(object? obj)
        {
            if (obj is not StringParameterTextsListEntryReply c)
            {
                return false;
            }

            return Equals(c);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // HashCode.Combine accepts a null Text, so entries with null text still hash
            // consistently with Equals.
            return HashCode.Combine(ListId, ValueId, Text);
        }
    }

    /// <summary>
    /// Unit text entry keyed by a one-byte Id, with the same equality rules as the info text entry:
    /// Next is neither serialized nor compared.
    /// </summary>
    [Serializable]
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes",
        Justification = "Equals is implemented for test data usage." +
                        "Performance is not an issue, since size of struct is smaller than two byte. Therefore" +
                        "parameter will be passed by value instead of reference. Fix not needed")]
    internal struct UnitTextsListEntryReply : IListEntry, IEquatable<UnitTextsListEntryReply>
    {
        [NonSerialized] public NextEntry Next;
        public byte Id;
        public string Text;

        public bool HasFurtherEntries()
        {
            return Next == NextEntry.Yes;
        }

        public bool Equals(UnitTextsListEntryReply other)
        {
            return Id == other.Id && Text == other.Text;
        }

        /// <inheritdoc />
        public override bool Equals(object? obj)
        {
            if (obj is not UnitTextsListEntryReply c)
            {
                return false;
            }

            return Equals(c);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            return HashCode.Combine(Id, Text);
        }
    }

    /// <summary>
    /// Holds a current value exactly as its two protocol bytes arrived, stored in a signed field
    /// and reread as unsigned on demand. For example, an Int16Value of -1 (bits FFFF) reads back as
    /// a UInt16Value of 65535, and -32768 reads back as 32768. Both conversions use the machine
    /// byte order, so the bits pass through unchanged.
    /// </summary>
    internal struct CurrentValueRaw
    {
        /// <summary>
        /// Contains the 2-byte current value which is actually unsigned, but that cannot be defined in C#. <see cref="UInt16Value"/>
        /// returns the value as 2-byte unsigned integer as it is defined in the protocol and specified for the parameter in the param
        /// list.
        /// </summary>
        public short Int16Value;

        /// <summary>
        /// Returns the 2-byte value as it is, converted in an unsigned integer. Contains same value as the least significant 2 bytes
        /// of <b>Value</b> from public struct <see cref="Communication.Contract.Legacy.Types.ParameterValueRaw"/> in the parameter
        /// list for the same parameter ID.
        /// </summary>
        public UInt16 UInt16Value => BitConverter.ToUInt16(BitConverter.GetBytes(this.Int16Value));

        public override string ToString()
        {
            // Prints both readings so a log shows the signed and the unsigned view of the same
            // bits side by side.
            return $"CurrentValueRaw{{ IntValue={Int16Value}, UIntValue={UInt16Value} }}";
        }
    }

    /// <summary>
    /// Reply to a current values request. RawValues may be null, in which case ToString prints only
    /// the opening and closing lines.
    /// </summary>
    internal struct CurrentValuesReply
    {
        /// <summary>
        /// List of raw current values in the order received (order is source ID order).
        /// </summary>
        public List<CurrentValueRaw>? RawValues;

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine("CurrentValuesReply {");
            // Writes one line per value in received order; the null-conditional skips the loop
            // entirely when no list was set.
            RawValues?.ForEach(x =>
            {
                sb.AppendLine(x.ToString());
            });
            sb.AppendLine("}");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Value is kept as the raw byte from the reply, with no scaling applied here, next to the flag
    /// for automatic mode.
    /// </summary>
    internal struct AnalogOutputValue
    {
        public bool IsAutomaticMode;
        public byte Value;

        public override string ToString()
        {
            return $"AnalogOutputValue {{ {nameof(Value)}={Value}; {nameof(IsAutomaticMode)}={IsAutomaticMode} }}";
        }
    }

    /// <summary>
    /// Reply holding analog output states. Values may be null, and ToString then prints only the
    /// header and the closing line.
    /// </summary>
    internal struct AnalogOutputValuesByIdReply
    {
        /// <summary>
        /// List of analog outputs in the order it was received (order is source ID order).
        /// </summary>
        public List<AnalogOutputValue>? Values;

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine("AnalogOutputValuesByIdReply {");
            Values?.ForEach(x =>
            {
                sb.AppendLine(x.ToString());
            });
            sb.AppendLine("}");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Request side of AnalogOutputValuesByIdReply, listing the output IDs whose state is asked
    /// for.
    /// </summary>
    internal struct AnalogOutputValuesByIdCall
    {
        /// <summary>
        /// List of analog outputs for which the status (<see cref="AnalogOutputValue"/>) is requested via message.
        /// </summary>
        public List<short>? Ids;


        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine("AnalogOutputValuesByIdCall {");
            Ids?.ForEach(x =>
            {
                sb.Append("ID=");
                // Formats each ID with the invariant culture so the log text does not depend on
                // the machine's locale, and puts one ID per line.
                sb.AppendLine(x.ToString(CultureInfo.InvariantCulture));
            });
            sb.AppendLine("}");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Two independent flags: the on/off state and whether the output runs in automatic mode.
    /// </summary>
    internal struct DigitalOutputValue
    {
        public bool IsAutomaticMode;
        public bool IsTurnedOn;

        public override string ToString()
        {
            return $"DigitalOutputValue {{ {nameof(IsTurnedOn)}={IsTurnedOn}; {nameof(IsAutomaticMode)}={IsAutomaticMode} }}";
        }
    }

    /// <summary>
    /// Reply holding digital output states; a null Values list prints as just the header and
    /// closing line.
    /// </summary>
    internal struct DigitalOutputValuesByIdReply
    {
        /// <summary>
        /// List of digital outputs in the order it was received (order is source ID order).
        /// </summary>
        public List<DigitalOutputValue>? Values;

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine("DigitalOutputValuesByIdReply {");
            Values?.ForEach(x =>
            {
                sb.AppendLine(x.ToString());
            });
            sb.AppendLine("}");
            return sb.ToString();
        }
    }

    internal struct DigitalOutputValuesByIdCall
    {
        /// <summary>
        /// List of digital outputs for which the status (<see cref="DigitalOutputValue"/>) is requested via message.
        /// </summary>
        public List<short>? Ids;

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("DigitalOutputValuesByIdCall {");
            // Unlike the analog call, all IDs go on a single line, each followed by a space, and
            // the closing brace ends that line.
            Ids?.ForEach(x =>
            {
                sb.Append("ID=");
                sb.Append(x);
                sb.Append(" ");
            });

            sb.AppendLine("}");
            return sb.ToString();
        }
    }

    internal struct DigitalInputValue
    {
        public bool IsAutomaticMode;
        public bool IsTurnedOn;

        public override string ToString()
        {
            return $"{"DigitalInputValue"} {{ {nameof(IsTurnedOn)}={IsTurnedOn}; {nameof(IsAutomaticMode)}={IsAutomaticMode} }}";
        }
    }

    /// <summary>
    /// Reply holding digital input states, logged one value per line like the output replies.
    /// </summary>
    internal struct DigitalInputValuesReply
    {
        /// <summary>
        /// List of digital inputs in the order it was received (order is source ID order).
        /// </summary>
        public List<DigitalInputValue>? Values;

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine("DigitalInputValuesReply {");
            Values?.ForEach(x =>
            {
                sb.AppendLine(x.ToString());
            });
            sb.AppendLine("}");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Request for digital input states by ID, logged on one line in the same form as
    /// DigitalOutputValuesByIdCall.
    /// </summary>
    internal struct DigitalInputValuesByIdsCall
    {
        /// <summary>
        /// List of variables for which the status (<see cref="DigitalInputValue"/>) is requested via message.
        /// </summary>
        public List<short>? Ids;

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("DigitalInputValuesByIdsCall {");
            Ids?.ForEach(x =>
            {
                sb.Append("ID=");
                sb.Append(x);
                sb.Append(" ");
            });

            sb.AppendLine("}");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Holds only the on/off state; unlike the other digital values it carries no automatic mode
    /// flag.
    /// </summary>
    internal struct DigitalManualOperationValue
    {
        public bool IsTurnedOn;

        public override string ToString()
        {
            return $"DigitalManualOperationValue {{ {nameof(IsTurnedOn)}={IsTurnedOn} }}";
        }
    }

    internal struct DigitalManualOperationValuesReply
    {
        /// <summary>
        /// List of digital manual operation variables in the order it was received (order is source ID order).
        /// </summary>
        public List<DigitalManualOperationValue>? Values;

        public override string ToString()
        {
            var sb = new StringBuilder();
            // The header uses Append rather than AppendLine, so the first value is printed on the
            // same line as the opening brace.
            sb.Append("DigitalManualOperationValuesReply {");
            Values?.ForEach(x =>
            {
                sb.AppendLine(x.ToString());
            });
            sb.AppendLine("}");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Request side of DigitalManualOperationValuesReply, logged with all IDs on one line.
    /// </summary>
    internal struct DigitalManualOperationVariableByIdsCall
    {
        /// <summary>
        /// List of variables for which the status (<see cref="DigitalManualOperationValue"/>) is requested via message.
        /// </summary>
        public List<short>? Ids;

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("DigitalManualOperationVariableByIdsCall {");
            Ids?.ForEach(x =>
            {
                sb.Append("ID=");
                sb.Append(x);
                sb.Append(" ");
            });

            sb.AppendLine("}");
            return sb.ToString();
        }
    }

    internal struct SetParameterCall
    {
        /// <summary>
        /// ID of the parameter for which the value that is located at <see cref="RawValue"/> should be set.
        /// </summary>
        public short ParamId;

        /// <summary>
        /// Contains the actual value which will be set on the respective parameter.
        /// Either <see cref="ParameterValueRaw.Value"/> or <see cref="ParameterValueRaw.StringValue"/> is used, depending
        /// on whether standard parameter value (<see cref="ParameterValueRaw.Value"/>) or string parameter
        /// text (<see cref="ParameterValueRaw.StringValue"/>) should be set.
        /// </summary>
        public ParameterValueRaw RawValue;

        /// <inheritdoc />
        public override string ToString()
        {
            // Logs the inner Value and StringValue directly rather than calling
            // ParameterValueRaw.ToString, which keeps the message on one line; a null StringValue
            // prints as empty.
            return $"SetParameterCall {{ {nameof(ParamId)}={ParamId}; {nameof(RawValue)}={RawValue.Value}, RawStringValue={RawValue.StringValue} }}";
        }
    }

    /// <summary>
    /// Request for a single parameter, identified by ParamId alone.
    /// </summary>
    internal struct ParameterByIdCall
    {
        /// <inheritdoc />
        public override string ToString()
        {
            return $"{nameof(ParameterByIdCall)} {{ {nameof(ParamId)}={ParamId} }}";
        }

        /// <summary>
        /// The ID of the parameter for which the description, current value and limits is requested.
        /// </summary>
        public short ParamId;
    }

    /// <summary>
    /// Reply for a parameter changed on the boiler itself. It carries the same ParameterValueRaw
    /// pair as SetParameterCall, so the same rule for choosing between Value and StringValue
    /// applies in both directions.
    /// </summary>
    internal struct ParameterChangedReply
    {
        /// <inheritdoc />
        public override string ToString()
        {
            return $"{nameof(ParameterChangedReply)} {{ ID={ParamId}, RawValue={RawValue.Value}, RawStringValue={RawValue.StringValue} }}";
        }

        /// <summary>
        /// The ID of the parameter whose current value changed with the position of the rotary control in the boiler.
        /// </summary>
        public short ParamId;

        /// <summary>
        /// Contains the current value that was set by the boiler via the rotary control. Either <see cref="ParameterValueRaw.Value"/>
        /// or <see cref="ParameterValueRaw.StringValue"/> is used, depending on whether ParamId refers to a standard parameter value
        /// or a string parameter text.
        /// </summary>
        public ParameterValueRaw RawValue;
    }


    /// <summary>
    /// Pairs a numeric value with an optional string value. The parameter's metadata decides which
    /// one counts, not this struct, and a default instance has Value 0 and StringValue null.
    /// </summary>
    internal struct ParameterValueRaw
    {
        /// <inheritdoc />
        public override string ToString()
        {
            return $"{nameof(ParameterValueRaw)} {{ RawValue={Value}, RawStringValue={StringValue} }}";
        }

        /// <summary>
        /// Contains the raw current value of the parameter, typically available as signed two-byte value in the protocol.
        /// The interpretation of the value is determined by a combination of the <b>R_S</b> value of the parameter (see R_S
        /// value definition in doc "6 720 867 550-09.0D - ICom ESP Serial Protocol") and the type bit of the unit in
        /// the respective entry of the unit list. The parameter list contains a field <b>Description</b>
        /// that contains a <b>countryCode</b> attribute. The unit list specifies whether the value is based on
        /// imperial (value only depends on <b>R_S</b>) or metric unit (value depends on <b>R_S</b> and <b>CountryCode</b>)
        /// and the <b>CountryCode</b> for the unit list entry equals the one from the description of the parameter.
        /// If this is fulfilled, you can calculate with <b>(Value * 10^-R_S)</b> the text to be displayed to the user.
        /// </summary>
        public short Value;

        /// <summary>
        /// If the parameter that is changed or set has string parameter texts specified in the list (see <see cref="Communication.Contract.Legacy.Types.ParameterMetadata.StringParameterRefs"/>)
        /// then the ID specified for the parameter has to be used and set in the message (see <see cref="MessageBuilder.SetParameterMessage"/>)
        /// and also has to be set when sending messages (see <see cref="MessageBuilder.RotaryDialStatusChangedNotificationMessage"/>). If you want to refer to a standard parameter
        /// value instead it has to be 0. If you set an optional string parameter text (see optional flag in <see cref="Communication.Contract.Legacy.Types.ParameterMetadata"/>)
        /// and a non zero ID then one of the parameter texts has to have the matching string text ID. Otherwise the boiler responds with error. To reset the string value to standard
        /// value set the value to 0. In the ParameterValues struct set the IdOfStringParameter and ValueFromStringParameters also to 0.
        /// </summary>
        public string? StringValue;
    }
}
