using System;
using System.Runtime.Serialization;

using Visualization.App.ViewModel.ViewState.Data;

namespace Visualization.App.ViewModel.ViewState
{
    /// <summary>
    /// Implements a command to set the value of a key in a bundle.
    /// Works like a bundle itself, but instead of saving the data
    /// itself, the data is used to execute the command with the receiving
    /// part.
    /// </summary>
    internal sealed class SetBundleValueCommand : IBundle
    {
        #region Private types

        private enum SetValueMode
        {
            None,
            Byte,
            ByteArray,
            Char,
            String,
            Float,
            Double,
            Short,
            Int,
            Long,
            UnsignedShort,
            UnsignedInt,
            UnsignedLong,
            Bool,
            Serializable,
            Bundle
        }

        #endregion

        #region Fields

        private string _Key;
        private object _Value;
        private SetValueMode _ValueMode;

        #endregion

        #region IBundle members

        /// <summary>
        /// This operation is not supported!
        /// </summary>
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        /// <summary>
        /// This operation is not supported!
        /// </summary>
        object ICloneable.Clone()
        {
            throw new NotSupportedException("Clone is not supported by this implementation.");
        }

        #region IReadOnlyBundle members

        /// <summary>
        /// This property is not supported!
        /// </summary>
        Guid IReadOnlyBundle.BundleId { get { return Guid.Empty; } }

        bool IReadOnlyBundle.ContainsKey(string key)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        byte IReadOnlyBundle.GetByte(string key, byte defaultValue)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        bool IReadOnlyBundle.TryGetByte(string key, out byte value)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        byte[] IReadOnlyBundle.GetByteArray(string key, byte[] defaultValue)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        bool IReadOnlyBundle.TryGetByteArray(string key, out byte[] value)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        char IReadOnlyBundle.GetChar(string key, char defaultValue)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        bool IReadOnlyBundle.TryGetChar(string key, out char value)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        string IReadOnlyBundle.GetString(string key, string defaultValue)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        bool IReadOnlyBundle.TryGetString(string key, out string value)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        float IReadOnlyBundle.GetFloat(string key, float defaultValue)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        bool IReadOnlyBundle.TryGetFloat(string key, out float value)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        double IReadOnlyBundle.GetDouble(string key, double defaultValue)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        bool IReadOnlyBundle.TryGetDouble(string key, out double value)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        short IReadOnlyBundle.GetShort(string key, short defaultValue)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        bool IReadOnlyBundle.TryGetShort(string key, out short value)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        int IReadOnlyBundle.GetInt(string key, int defaultValue)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        bool IReadOnlyBundle.TryGetInt(string key, out int value)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        long IReadOnlyBundle.GetLong(string key, long defaultValue)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        bool IReadOnlyBundle.TryGetLong(string key, out long value)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        ushort IReadOnlyBundle.GetUnsignedShort(string key, ushort defaultValue)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        bool IReadOnlyBundle.TryGetUnsignedShort(string key, out ushort value)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        uint IReadOnlyBundle.GetUnsignedInt(string key, uint defaultValue)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        bool IReadOnlyBundle.TryGetUnsignedInt(string key, out uint value)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        ulong IReadOnlyBundle.GetUnsignedLong(string key, ulong defaultValue)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        bool IReadOnlyBundle.TryGetUnsignedLong(string key, out ulong value)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        bool IReadOnlyBundle.GetBool(string key, bool defaultValue)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        bool IReadOnlyBundle.TryGetBool(string key, out bool value)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        ISerializable IReadOnlyBundle.GetSerializable(string key, ISerializable defaultValue)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        bool IReadOnlyBundle.TryGetSerializable(string key, out ISerializable value)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        IReadOnlyBundle IReadOnlyBundle.GetBundle(string key, IReadOnlyBundle defaultValue)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        bool IReadOnlyBundle.TryGetBundle(string key, out IReadOnlyBundle value)
        {
            throw new NotSupportedException("Read-operations are not supported by this implementation.");
        }

        #endregion

        #region Put operations

        /// <summary>
        /// Overwrites any data located under this key in the bundle.
        /// </summary>
        public void PutByte(string key, byte value)
        {
            _Key = key;
            _Value = value;
            _ValueMode = SetValueMode.Byte;
        }

        /// <summary>
        /// Overwrites any data located under this key in the bundle.
        /// </summary>
        public void PutByteArray(string key, byte[] value)
        {
            _Key = key;
            _Value = value;
            _ValueMode = SetValueMode.ByteArray;
        }

        /// <summary>
        /// Overwrites any data located under this key in the bundle.
        /// </summary>
        public void PutChar(string key, char value)
        {
            _Key = key;
            _Value = value;
            _ValueMode = SetValueMode.Char;
        }

        /// <summary>
        /// Overwrites any data located under this key in the bundle.
        /// </summary>
        public void PutString(string key, string value)
        {
            _Key = key;
            _Value = value;
            _ValueMode = SetValueMode.String;
        }

        /// <summary>
        /// Overwrites any data located under this key in the bundle.
        /// </summary>
        public void PutFloat(string key, float value)
        {
            _Key = key;
            _Value = value;
            _ValueMode = SetValueMode.Float;
        }

        /// <summary>
        /// Overwrites any data located under this key in the bundle.
        /// </summary>
        public void PutDouble(string key, double value)
        {
            _Key = key;
            _Value = value;
            _ValueMode = SetValueMode.Double;
        }

        /// <summary>
        /// Overwrites any data located under this key in the bundle.
        /// </summary>
        public void PutShort(string key, short value)
        {
            _Key = key;
            _Value = value;
            _ValueMode = SetValueMode.Short;
        }

        /// <summary>
        /// Overwrites any data located under this key in the bundle.
        /// </summary>
        public void PutInt(string key, int value)
        {
            _Key = key;
            _Value = value;
            _ValueMode = SetValueMode.Int;
        }

        /// <summary>
        /// Overwrites any data located under this key in the bundle.
        /// </summary>
        public void PutLong(string key, long value)
        {
            _Key = key;
            _Value = value;
            _ValueMode = SetValueMode.Long;
        }

        /// <summary>
        /// Overwrites any data located under this key in the bundle.
        /// </summary>
        public void PutUnsignedShort(string key, ushort value)
        {
            _Key = key;
            _Value = value;
            _ValueMode = SetValueMode.UnsignedShort;
        }

        /// <summary>
        /// Overwrites any data located under this key in the bundle.
        /// </summary>
        public void PutUnsignedInt(string key, uint value)
        {
            _Key = key;
            _Value = value;
            _ValueMode = SetValueMode.UnsignedInt;
        }

        /// <summary>
        /// Overwrites any data located under this key in the bundle.
        /// </summary>
        public void PutUnsignedLong(string key, ulong value)
        {
            _Key = key;
            _Value = value;
            _ValueMode = SetValueMode.UnsignedLong;
        }

        /// <summary>
        /// Overwrites any data located under this key in the bundle.
        /// </summary>
        public void PutBool(string key, bool value)
        {
            _Key = key;
            _Value = value;
            _ValueMode = SetValueMode.Bool;
        }

        /// <summary>
        /// Overwrites any data located under this key in the bundle.
        /// </summary>
        public void PutSerializable(string key, ISerializable value)
        {
            _Key = key;
            _Value = value;
            _ValueMode = SetValueMode.Serializable;
        }

        /// <summary>
        /// Overwrites any data located under this key in the bundle.
        /// </summary>
        public void PutBundle(string key, IReadOnlyBundle value)
        {
            _Key = key;
            _Value = value;
            _ValueMode = SetValueMode.Bundle;
        }

        #endregion

        #endregion

        #region Methods

        /// <summary>
        /// Executes this command with the given bundle as receiving part for the data.
        /// </summary>
        public bool Execute(IBundle receiver)
        {
            // We need a receiver to make this work, if it is null, we just return
            // Also, we ignore any command that has no value.
            if (receiver == null || _ValueMode == SetValueMode.None || string.IsNullOrEmpty(_Key) || _Value == null)
                return false;

            // We use a switch-case for this instead of directly invoking the method,
            // because if we used a pointer to the correct method, this would involve
            // reflection which would take too long. The switch-case code is much more
            // efficient.

            switch (_ValueMode)
            {
                case SetValueMode.Byte:
                    if (TryGetValue(out byte byteValue))
                    {
                        receiver.PutByte(_Key, byteValue);
                        return true;
                    }
                    break;

                case SetValueMode.ByteArray:
                    if (TryGetValue(out byte[] byteArrayValue))
                    {
                        receiver.PutByteArray(_Key, byteArrayValue);
                        return true;
                    }
                    break;

                case SetValueMode.Char:
                    if (TryGetValue(out char charValue))
                    {
                        receiver.PutChar(_Key, charValue);
                        return true;
                    }
                    break;

                case SetValueMode.String:
                    if (TryGetValue(out string stringValue))
                    {
                        receiver.PutString(_Key, stringValue);
                        return true;
                    }
                    break;

                case SetValueMode.Float:
                    if (TryGetValue(out float floatValue))
                    {
                        receiver.PutFloat(_Key, floatValue);
                        return true;
                    }
                    break;

                case SetValueMode.Double:
                    if (TryGetValue(out double doubleValue))
                    {
                        receiver.PutDouble(_Key, doubleValue);
                        return true;
                    }
                    break;

                case SetValueMode.Short:
                    if (TryGetValue(out short shortValue))
                    {
                        receiver.PutShort(_Key, shortValue);
                        return true;
                    }
                    break;

                case SetValueMode.Int:
                    if (TryGetValue(out int intValue))
                    {
                        receiver.PutInt(_Key, intValue);
                        return true;
                    }
                    break;

                case SetValueMode.Long:
                    if (TryGetValue(out long longValue))
                    {
                        receiver.PutLong(_Key, longValue);
                        return true;
                    }
                    break;

                case SetValueMode.UnsignedShort:
                    if (TryGetValue(out ushort ushortValue))
                    {
                        receiver.PutUnsignedShort(_Key, ushortValue);
                        return true;
                    }
                    break;

                case SetValueMode.UnsignedInt:
                    if (TryGetValue(out uint uintValue))
                    {
                        receiver.PutUnsignedInt(_Key, uintValue);
                        return true;
                    }
                    break;

                case SetValueMode.UnsignedLong:
                    if (TryGetValue(out ulong ulongValue))
                    {
                        receiver.PutUnsignedLong(_Key, ulongValue);
                        return true;
                    }
                    break;

                case SetValueMode.Bool:
                    if (TryGetValue(out bool boolValue))
                    {
                        receiver.PutBool(_Key, boolValue);
                        return true;
                    }
                    break;

                case SetValueMode.Serializable:
                    if (TryGetValue(out ISerializable serializableValue))
                    {
                        receiver.PutSerializable(_Key, serializableValue);
                        return true;
                    }
                    break;

                case SetValueMode.Bundle:
                    if (TryGetValue(out IReadOnlyBundle bundleValue))
                    {
                        receiver.PutBundle(_Key, bundleValue);
                        return true;
                    }
                    break;
            }

            // Default: no command has been executeed
            return false;
        }

        public override string ToString()
        {
            return "Key=" + _Key + ", Value=" + _Value?.ToString();
        }

        /// <summary>
        /// Helper method to check whether the internal value is the type we need
        /// and the retrieves it.
        /// </summary>
        /// <typeparam name="T">The target type we need.</typeparam>
        /// <returns>True if the type for <typeparamref name="T"/> refers to the internal saved value, or false otherwise.</returns>
        private bool TryGetValue<T>(out T typedValue)
        {
            object value = _Value;
            if (value is T t)
            {
                typedValue = t;
                return true;
            }
            else
            {
                typedValue = default;
                return false;
            }
        }

        #endregion
    }
}
