/*
 * Holds one entry of a parameter list reply: parameter id, unit, decimal places, scale, raw device
 * value, range, default, limit offsets and a string-parameter flag. Next and RawValue carry
 * NonSerialized and so are left out when the struct is serialized. Equality checks the unit by
 * kind and content, plus every other field except Next.
 */
using System;
using Communication.Common.Data;

namespace Communication.Legacy.ProtocolImpl
{
    /// <summary>
    /// Reflects the entries of a Parameter List reply
    /// </summary>
    [Serializable]
    internal struct ParameterListEntryReply : IListEntry, IEquatable<ParameterListEntryReply>
    {
        [NonSerialized]
        public NextEntry Next;

        /// <summary>
        /// ParamId
        /// </summary>
        public short Id;

        /// <summary>
        /// Unit of the Parameter
        /// </summary>
        public Variant<byte, string> Unit;

        /// <summary>
        /// The amount of decimal places the value uses
        /// </summary>
        public byte DecimalPlaces;

        /// <summary>
        /// Passed to client and handled as divisor when scaling is needed
        /// </summary>
        public short Scale;

        /// <summary>
        /// The raw value as send from the device (not scaled)
        /// </summary>
        [NonSerialized]
        public ParameterValueRaw RawValue;

        /// <summary>
        /// The lower/first value of the value range of this parameter
        /// </summary>
        public short MinValue;

        /// <summary>
        /// The upper/last value of the value range of this parameter
        /// </summary>
        public short MaxValue;

        /// <summary>
        /// The default value, which is set to the parameter if a factory reset is done on the boiler
        /// </summary>
        public short DefaultValue;

        public short LimitOffsetMin;

        public short LimitOffsetMax;

        /// <summary>
        /// True if this is a string parameter!
        /// </summary>
        public bool IsStringParameter;

        /// <summary>
        /// True only when Next equals NextEntry.Yes.
        /// </summary>
        public bool HasFurtherEntries()
        {
            return Next == NextEntry.Yes;
        }

        /// <inheritdoc />
        public bool Equals(ParameterListEntryReply other)
        {
            // With a null Unit both TryGet calls are skipped, so both kind flags are false and the
            // initial values stay; two entries whose units are both null therefore match on the
            // unit.
            byte thisByteResult = 11;
            string thisStringResult = string.Empty;

            bool thisIsByte = Unit?.TryGet(out thisByteResult) ?? false;
            bool thisIsString = Unit?.TryGet(out thisStringResult) ?? false;

            byte otherByteResult = 11;
            string otherStringResult = string.Empty;

            bool otherIsByte = other.Unit?.TryGet(out otherByteResult) ?? false;
            bool otherIsString = other.Unit?.TryGet(out otherStringResult) ?? false;

            // Two null strings count as equal; otherwise both strings must be non-null and match
            // ordinally.
            bool stringEquals = (thisStringResult == null && otherStringResult == null) ||
                                (thisStringResult != null && otherStringResult != null &&
                                 thisStringResult.Equals(otherStringResult, StringComparison.Ordinal));

            // RawValue is compared only through its Value and StringValue.
            return Id == other.Id && thisIsByte == otherIsByte && thisIsString == otherIsString && thisByteResult == otherByteResult && stringEquals &&
                   DecimalPlaces == other.DecimalPlaces && Scale == other.Scale &&
                   RawValue.Value == other.RawValue.Value && RawValue.StringValue == other.RawValue.StringValue &&
                   MinValue == other.MinValue && MaxValue == other.MaxValue && DefaultValue == other.DefaultValue &&
                   LimitOffsetMin == other.LimitOffsetMin && LimitOffsetMax == other.LimitOffsetMax
                   && IsStringParameter == other.IsStringParameter;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (obj is ParameterListEntryReply entryReply)
            {
                return Equals(entryReply);
            }

            return false;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // The unit is hashed only by its kind, not by its byte or text, so entries that differ
            // only in unit content can share a hash and still be unequal.
            var hashCode = new HashCode();
            hashCode.Add(Id);
            hashCode.Add(Unit?.IsOfType(typeof(byte)) ?? false);
            hashCode.Add(Unit?.IsOfType(typeof(string)) ?? false);
            hashCode.Add(DecimalPlaces);
            hashCode.Add(Scale);
            hashCode.Add(RawValue);
            hashCode.Add(MinValue);
            hashCode.Add(MaxValue);
            hashCode.Add(DefaultValue);
            hashCode.Add(LimitOffsetMin);
            hashCode.Add(LimitOffsetMax);
            hashCode.Add(RawValue.Value);
            hashCode.Add(RawValue.StringValue?.GetHashCode(StringComparison.InvariantCulture));
            hashCode.Add(IsStringParameter);

            return hashCode.ToHashCode();
        }
    }
}
