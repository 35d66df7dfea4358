/*
 * Holds an on/off state and the ValueMode that produced it as one named tuple, so both members
 * travel and compare together. Factories create automatic values, which are always off, or manual
 * values with a given state. Equals and == require the same runtime type, timestamp, state and
 * mode, while EqualsIgnoreTimestamp ignores the timestamp. AsTrendValue maps on to 1 and off to 0
 * regardless of mode. ToString prints the mode and then ON or OFF.
 */
using System;
using System.Runtime.CompilerServices;

namespace Communication.Common.Values.Concrete
{
    /// <inheritdoc />
    /// <summary>
    /// Represents one of potentially many digital values with the ability to quickly determine if one is manual. Encapsulates
    /// a tuple of <see cref="bool" /> and <see cref="ValueMode" /> value
    /// </summary>
    public class DigitalValue : AbstractValue<(bool IsTurnedOn, ValueMode ValueMode)>, IEquatable<DigitalValue>
    {
        /// <summary>
        /// These are the trend numbers for on and off, used by AsTrendValue.
        /// </summary>
        private const float TREND_VALUE_IS_ON = 1.0f;
        private const float TREND_VALUE_IS_OFF = 0.0f;

        /// <inheritdoc />
        /// <summary>
        /// Represents a digital value
        /// </summary>
        /// <param name="id"> Id of the value </param>
        /// <param name="timeStamp">Timestamp of the value</param>
        /// <param name="isTurnedOn">true if this value is active (==true); false if not (==false)</param>
        /// <param name="mode">Determines the mode of this digital value</param>
        /// <param name="isEditable">true, if this value can be set; false if it is read-only</param>
        public DigitalValue(string id,
                            DateTime timeStamp,
                            bool isTurnedOn,
                            ValueMode mode,
                            bool isEditable)
            : base(id, timeStamp, (isTurnedOn, mode), isEditable)
        {
        }

        /// <summary>
        /// Creates a value in automatic mode
        /// </summary>
        /// <param name="id"> Id of the value </param>
        /// <param name="timeStamp">The timestamp of the value</param>
        /// <param name="isEditable">true, if this value can be set; false if it is read-only</param>
        public static DigitalValue CreateAutomaticValue(string id,
                                                        DateTime timeStamp,
                                                        bool isEditable = true)
        {
            // An automatic value always starts with IsTurnedOn false, and the caller cannot set
            // the state.
            return new DigitalValue(id, timeStamp, false, ValueMode.Automatic, isEditable);
        }

        /// <summary>
        /// Creates a value in manual mode
        /// </summary>
        /// <param name="id"> Id of the value </param>
        /// <param name="timeStamp">The timestamp of the value</param>
        /// <param name="isTurnedOn">true if this value is active (==true); false if not (==false)</param>
        /// <param name="isEditable">true, if this value can be set; false if it is read-only</param>
        public static DigitalValue CreateManualValue(string id,
                                                     DateTime timeStamp,
                                                     bool isTurnedOn,
                                                     bool isEditable = true)
        {
            // A manual value takes the state from the caller.
            return new DigitalValue(id, timeStamp, isTurnedOn, ValueMode.Manual, isEditable);
        }

        /// <inheritdoc />
        public override float AsTrendValue => Value.IsTurnedOn ? TREND_VALUE_IS_ON : TREND_VALUE_IS_OFF;

        /// <inheritdoc />
        public override bool EqualsIgnoreTimestamp(IValue other)
        {
            // This method accepts any IValue. The exact type check guards the cast, so any other
            // type returns false.
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return other.GetType() == GetType()
                   && EqualsValueMembers((DigitalValue)other);
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // Produces, for example, Manual - ON or Automatic - OFF, using the enum name of the
            // mode.
            var valueAsString = Value.IsTurnedOn ? "ON" : "OFF";
            return $"{Value.ValueMode} - {valueAsString}";
        }

        /// <inheritdoc />
        public bool Equals(DigitalValue other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // The timestamp must match before the tuple members are compared.
            return Timestamp == other.Timestamp
                   && EqualsValueMembers(other);
        }

        /// <summary>
        /// EqualsValueMembers
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool EqualsValueMembers(DigitalValue other)
        {
            // The state is compared first, then the mode. A manual ON value and an automatic ON
            // value are different values.
            return Value.IsTurnedOn == other.Value.IsTurnedOn
                   && Value.ValueMode == other.Value.ValueMode;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // An exact type match is required before the typed Equals adds the timestamp check.
            return obj.GetType() == GetType()
                   && Equals((DigitalValue)obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // The tuple hash covers both state and mode. The timestamp is left out, which stays
            // consistent with both equality methods.
            return Value.GetHashCode();
        }

        /// <summary>
        /// Equality operator
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        public static bool operator ==(DigitalValue left,
                                       DigitalValue right)
        {
            // Static object.Equals handles null on either side before it calls the virtual Equals.
            return Equals(left, right);
        }

        /// <summary>
        /// Inequality operator
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        public static bool operator !=(DigitalValue left,
                                       DigitalValue right)
        {
            return !Equals(left, right);
        }
    }
}
