/*
 * Stores a module number and an address inside that module as one tuple value. It converts between
 * that pair and a packed single integer that has the module in the upper nibble and the address in
 * the lower nibble. FromIntegerLegacy unpacks and GetRawValue packs, so the two are inverses as
 * long as both parts stay within 0 to 15. The value has no numeric trend, and equality, hashing
 * and the operators all look at the two tuple fields.
 */
using System;
using System.Runtime.CompilerServices;

namespace Communication.Common.Values.Concrete
{
    /// <summary>
    /// A value that holds the configuration for one module
    /// </summary>
    [Serializable]
    public class ModuleConfigurationValue : AbstractValue<(int Module, int Address)>, IEquatable<ModuleConfigurationValue>
    {
        // Only used for getting values from old format
        private const int NIBBLE_SELECTOR = 0x0F;
        /// <summary>
        /// Bit offset of the module nibble in the packed integer.
        /// </summary>
        private const int MODULE_NIBBLE_SHIFT_LEGACY = 4;
        /// <summary>
        /// The address occupies the lowest bits, so its shift is zero.
        /// </summary>
        private const int ADDRESS_NIBBLE_SHIFT_LEGACY = 0;

        /// <summary>
        /// Initializes a new instance of the <see cref="ModuleConfigurationValue"/> class.
        /// </summary>
        /// <param name="id">The t-nr of this value</param>
        /// <param name="timeStamp">The timestamp of this value</param>
        /// <param name="module">The module number to represent</param>
        /// <param name="address">The address within the module to represent</param>
        /// <param name="isEditable"><see langword="true"/> if this value is editable; else, <see langword="false"/></param>
        public ModuleConfigurationValue(string id, DateTime timeStamp, int module, int address, bool isEditable)
            : base(id, timeStamp, (module, address), isEditable)
        {
        }

        /// <inheritdoc />
        public override float AsTrendValue => float.NaN;

        /// <inheritdoc />
        public override bool EqualsIgnoreTimestamp(IValue? other)
        {
            if (other == null)
            {
                return false;
            }

            // Both objects must have the same runtime type, and the timestamp is not compared
            // here.
            return ReferenceEquals(this, other)
                   || other.GetType() == this.GetType() && this.EqualsValueMembers((ModuleConfigurationValue)other);
        }

        /// <inheritdoc />
        public bool Equals(ModuleConfigurationValue? other)
        {
            if (other == null)
            {
                return false;
            }

            // Cannot use other.Equals: then we would get a recursive call.
            return ReferenceEquals(this, other)
                   || this.Timestamp == other.Timestamp && this.EqualsValueMembers(other);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool EqualsValueMembers(ModuleConfigurationValue other)
        {
            // Compares the two tuple fields one by one; editability and the timestamp play no
            // part.
            return this.Value.Address == other.Value.Address
                   && this.Value.Module == other.Value.Module;
        }

        /// <inheritdoc />
        public override bool Equals(object? obj)
        {
            return ReferenceEquals(this, obj)
                   || obj is not null
                   && obj.GetType() == this.GetType()
                   && Equals((ModuleConfigurationValue)obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Built from the same two fields the equality checks, so equal values always hash
            // alike.
            return HashCode.Combine(this.Value.Address, this.Value.Module);
        }

        /// <inheritdoc />
        public static bool operator ==(ModuleConfigurationValue? left, ModuleConfigurationValue? right)
        {
            return object.Equals(left, right);
        }

        /// <inheritdoc />
        public static bool operator !=(ModuleConfigurationValue? left, ModuleConfigurationValue? right)
        {
            return !object.Equals(left, right);
        }

        /// <inheritdoc />
        public override string ToString() => $"ModuleConfigurationValue {{module: {this.Value.Module}, address: {this.Value.Address}}}";

        /// <summary>
        /// Creates a ModuleConfigurationValue from the integer format that was used before.
        /// Integer is: 0bXXXXYYYY where X is module and Y is address
        /// </summary>
        /// <param name="id">The t-nr of this value</param>
        /// <param name="rawValue">The in</param>
        /// <param name="timeStamp">The timestamp of this value</param>
        /// <param name="isEditable"><see langword="true"/> if this value is editable; else, <see langword="false"/></param>
        /// <returns>A new instance of <see cref="ModuleConfigurationValue"/></returns>
        internal static ModuleConfigurationValue FromIntegerLegacy(string id, int rawValue, DateTime timeStamp, bool isEditable)
        {
            // Shifts the upper nibble down and masks it: raw 0x37 (55) gives module (55 >> 4) &
            // 0x0F = 3. The mask drops every bit above the lowest eight of the raw value.
            var module = (rawValue >> MODULE_NIBBLE_SHIFT_LEGACY) & NIBBLE_SELECTOR;
            // Masking the lowest nibble gives the address: 55 & 0x0F = 7.
            var address = (rawValue >> ADDRESS_NIBBLE_SHIFT_LEGACY) & NIBBLE_SELECTOR;

            return new ModuleConfigurationValue(id, timeStamp, module, address, isEditable);
        }

        /// <summary>
        /// Converts the module of this ModuleConfiguration in the integer format that was used before.
        /// Integer is: 0bXXXXYYYY where X is module and Y is address
        /// </summary>
        /// <param name="config">ModuleConfiguration to convert</param>
        /// <returns>The converted integer</returns>
        internal static int GetRawValue(ModuleConfigurationValue config)
        {
            // Repacks the pair: module 3 becomes 3 << 4 = 48.
            var shiftedModule = config.Value.Module << MODULE_NIBBLE_SHIFT_LEGACY;
            var address = config.Value.Address;

            // The sum is not masked, so it matches the packed form only when the address is in 0
            // to 15. For example, module 3 with address 16 gives 64, which unpacks as module 4 and
            // address 0.
            return shiftedModule + address;
        }
    }
}
