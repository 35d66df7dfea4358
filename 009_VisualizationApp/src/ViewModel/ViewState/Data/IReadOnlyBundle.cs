/*
 * Declares read access to values stored under string keys, with a pair of getters for each value
 * type: Get takes a default for the caller to receive instead, and TryGet returns a bool and
 * passes the value out. Because the interface extends ISerializable and ICloneable, every bundle,
 * the writable IBundle included, must also provide GetObjectData and Clone.
 * IViewStateSavingViewModel hands one out through GetRestoreBundle.
 */
using System;
using System.Runtime.Serialization;

namespace Visualization.App.ViewModel.ViewState.Data
{
    /// <summary>
    /// Read access to the values of a bundle, each stored under a key.
    /// </summary>
    internal interface IReadOnlyBundle : ISerializable, ICloneable
    {
        Guid BundleId { get; }

        bool ContainsKey(string key);

        byte GetByte(string key, byte defaultValue);
        bool TryGetByte(string key, out byte value);

        byte[] GetByteArray(string key, byte[] defaultValue);
        bool TryGetByteArray(string key, out byte[] value);

        char GetChar(string key, char defaultValue);
        bool TryGetChar(string key, out char value);

        /// <summary>
        /// Only this getter has an optional default, and when it is left out the default is null,
        /// so a null result alone does not show whether the key is there.
        /// </summary>
        string GetString(string key, string defaultValue = null);
        bool TryGetString(string key, out string value);

        float GetFloat(string key, float defaultValue);
        bool TryGetFloat(string key, out float value);

        double GetDouble(string key, double defaultValue);
        bool TryGetDouble(string key, out double value);

        short GetShort(string key, short defaultValue);
        bool TryGetShort(string key, out short value);

        int GetInt(string key, int defaultValue);
        bool TryGetInt(string key, out int value);

        long GetLong(string key, long defaultValue);
        bool TryGetLong(string key, out long value);

        ushort GetUnsignedShort(string key, ushort defaultValue);
        bool TryGetUnsignedShort(string key, out ushort value);

        uint GetUnsignedInt(string key, uint defaultValue);
        bool TryGetUnsignedInt(string key, out uint value);

        ulong GetUnsignedLong(string key, ulong defaultValue);
        bool TryGetUnsignedLong(string key, out ulong value);

        bool GetBool(string key, bool defaultValue);
        bool TryGetBool(string key, out bool value);

        ISerializable GetSerializable(string key, ISerializable defaultValue);
        bool TryGetSerializable(string key, out ISerializable value);

        /// <summary>
        /// Nested bundles come back as IReadOnlyBundle, so none of the Put methods can be called on
        /// them without a cast.
        /// </summary>
        IReadOnlyBundle GetBundle(string key, IReadOnlyBundle defaultValue);
        bool TryGetBundle(string key, out IReadOnlyBundle value);
    }
}
