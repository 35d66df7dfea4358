/*
 * Declares the writing half of a keyed bundle: one Put method per value type, each taking a string
 * key and a value, on top of the getters of IReadOnlyBundle; IViewStateSavingViewModel holds one
 * as its ViewStateBundle.
 */
using System.Runtime.Serialization;

namespace Visualization.App.ViewModel.ViewState.Data
{
    /// <summary>
    /// A bundle whose values can be set.
    /// </summary>
    internal interface IBundle : IReadOnlyBundle
    {
        void PutByte(string key, byte value);
        void PutByteArray(string key, byte[] value);
        void PutChar(string key, char value);
        void PutString(string key, string value);
        void PutFloat(string key, float value);
        void PutDouble(string key, double value);
        void PutShort(string key, short value);
        void PutInt(string key, int value);
        void PutLong(string key, long value);
        void PutUnsignedShort(string key, ushort value);
        void PutUnsignedInt(string key, uint value);
        void PutUnsignedLong(string key, ulong value);
        void PutBool(string key, bool value);
        void PutSerializable(string key, ISerializable value);
        /// <summary>
        /// Takes the read-only interface, so a bundle read with GetBundle can be put back under
        /// another key.
        /// </summary>
        void PutBundle(string key, IReadOnlyBundle value);
    }
}
