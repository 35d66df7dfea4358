/*
 * Holds one entry of a current values list reply: value id, Scale, VisuScale, decimal places and
 * unit, plus the Next flag. Next is left out of serialization and of equality, and the unit is
 * compared by kind and content.
 */
using System;
using Communication.Common.Data;

namespace Communication.Legacy.ProtocolImpl
{
    [Serializable]
    internal struct CurrentValuesListEntryReply : IListEntry, IEquatable<CurrentValuesListEntryReply>
    {
        [NonSerialized]
        // ReSharper disable once NotAccessedField.Global
        public NextEntry Next;

        public short Scale;

        public short VisuScale;

        public byte DecimalPlaces;

        /// <summary>
        /// Type of the value displayed; byte or string
        /// </summary>
        public Variant<byte, string> Unit;

        public short Id;

        /// <summary>
        /// True only when Next equals NextEntry.Yes.
        /// </summary>
        public bool HasFurtherEntries()
        {
            return Next == NextEntry.Yes;
        }

        /// <inheritdoc />
        public bool Equals(CurrentValuesListEntryReply other)
        {
            // A null Unit skips both TryGet calls, so its kind flags stay false and the initial
            // values are the ones compared.
            byte thisByteResult = 11;
            string thisStringResult = string.Empty;

            bool thisIsByte = Unit?.TryGet(out thisByteResult) ?? false;
            bool thisIsString = Unit?.TryGet(out thisStringResult) ?? false;

            byte otherByteResult = 11;
            string otherStringResult = string.Empty;

            bool otherIsByte = other.Unit?.TryGet(out otherByteResult) ?? false;
            bool otherIsString = other.Unit?.TryGet(out otherStringResult) ?? false;

            bool stringEquals = (thisStringResult == null && otherStringResult == null) ||
                                (thisStringResult != null && otherStringResult != null &&
                                 thisStringResult.Equals(otherStringResult, StringComparison.Ordinal));

            return Scale == other.Scale && VisuScale == other.VisuScale && DecimalPlaces == other.DecimalPlaces &&
                   thisIsByte == otherIsByte && thisIsString == otherIsString && thisByteResult == otherByteResult && stringEquals &&
                   Id == other.Id;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (obj is CurrentValuesListEntryReply entryReply)
            {
                return Equals(entryReply);
            }

            return false;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Combines the scalar fields with only the unit's kind, so equal entries hash alike,
            // while entries that differ only in unit content may collide.
            return HashCode.Combine(Scale, VisuScale, DecimalPlaces, Unit?.IsOfType(typeof(byte)) ?? false,
                                    Unit?.IsOfType(typeof(string)) ?? false, Id);
        }
    }
}
