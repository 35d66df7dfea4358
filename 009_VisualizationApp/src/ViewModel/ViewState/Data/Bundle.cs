/*
 * Holds key-value data either as a ConcurrentDictionary or as a GZip-compressed BinaryFormatter
 * byte array, and switches between the two through Compress and Decompress. Every accessor calls
 * CheckIsDecompressed first, so a compressed bundle is unpacked on its first read or write and
 * stays unpacked until Compress runs again. The two storage fields take turns: while IsCompressed
 * is true the byte array holds the data and the dictionary is null, otherwise the reverse.
 * GetObjectData and the SerializationInfo constructor both carry only the compressed form under
 * one key, so a deserialized bundle starts out compressed. Reading compressed data goes through a
 * binder that limits which types the formatter may resolve.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

using Logging;

namespace Visualization.App.ViewModel.ViewState.Data
{
    /// <summary>
    /// A general storage object to hold data associated with a specific key,
    /// similar to things like Android.OS.Bundle from the Android API.
    /// </summary>
    internal class Bundle : IBundle
    {
        #region Fields

        /// <summary>
        /// Key under which GetObjectData writes and the serialization constructor reads the
        /// compressed byte array; both sides must use the same string or a deserialized bundle
        /// finds no data.
        /// </summary>
        private const string SERIALIZATION_KEY_DATA = "bundle_compressed_data";

        /// <summary>
        /// The data when not compressed - stored as a concurrent dictionary
        /// to allow thread safe storage of values.
        /// </summary>
        private ConcurrentDictionary<string, object> _DecompressedBundle;

        /// <summary>
        /// The compressed data.
        /// </summary>
        private byte[] _CompressedBundle;

        #endregion

        #region Bundle creation

        /// <summary>
        /// Creates a new empty bundle.
        /// </summary>
        public Bundle()
        {
            // A new bundle starts decompressed with an empty dictionary, so the first accessor
            // call does not need a Decompress pass.
            _DecompressedBundle = new ConcurrentDictionary<string, object>();
            _CompressedBundle = null;
            IsCompressed = false;
        }

        /// <summary>
        /// Reads a previously serialized bundle from serialization data.
        /// Means: A previously compressed bundle.
        /// </summary>
        /// <param name="info">Serialization info.</param>
        /// <param name="context">Serialization context.</param>
        public Bundle(SerializationInfo info, StreamingContext context)
        {
            // A stored null becomes an empty array, which Decompress turns into an empty
            // dictionary instead of trying to unzip it.
            byte[] compressedBundleData = (byte[])info.GetValue(SERIALIZATION_KEY_DATA, typeof(byte[]));
            _CompressedBundle = compressedBundleData ?? Array.Empty<byte>();
            _DecompressedBundle = null;
            // The payload is not unzipped here; that happens lazily when the first accessor calls
            // CheckIsDecompressed.
            IsCompressed = true;
        }

        /// <summary>
        /// Creates a new bundle using an existing, compressed bundle.
        /// </summary>
        /// <param name="compressedBundleData">Another bundle's compressed data which will be equal to
        /// the newly created one. This data will not be copied internally.</param>
        private Bundle(byte[] compressedBundleData)
        {
            // Only Clone calls this, and it passes a fresh copy, because the array is kept by
            // reference and would otherwise be shared between two bundles.
            _CompressedBundle = compressedBundleData ?? Array.Empty<byte>();
            _DecompressedBundle = null;
            IsCompressed = true;
        }

        /// <summary>
        /// Creates a new bundle using existing condensed data of another bundle.
        /// </summary>
        /// <param name="bundleData">Another bundle's data which will be cloned.</param>
        private Bundle(Dictionary<string, object> bundleData)
        {
            // The dictionary holds the data in this state, so there is no compressed payload.
            _CompressedBundle = null;

            // The ConcurrentDictionary constructor copies the key-value pairs, but the values are
            // the same object references, so reference-type values such as byte arrays or nested
            // bundles are shared with the source. A null argument gives an empty bundle.
            if (bundleData == null)
                _DecompressedBundle = new ConcurrentDictionary<string, object>();
            else
                _DecompressedBundle = new ConcurrentDictionary<string, object>(bundleData);

            IsCompressed = false;
        }

        #endregion

        #region IBundle Members

        /// <summary>
        /// The internal bundle id used for identification.
        /// </summary>
        public Guid BundleId { get; } = Guid.NewGuid();

        /// <summary>
        /// Like every accessor, this forces decompression first, so asking about a key on a
        /// compressed bundle unpacks the whole bundle.
        /// </summary>
        public bool ContainsKey(string key)
        {
            CheckIsDecompressed();
            return _DecompressedBundle.ContainsKey(key);
        }

        /// <summary>
        /// TryRemove returns false when the key is absent; the removed value is discarded.
        /// </summary>
        public bool RemoveKey(string key)
        {
            CheckIsDecompressed();
            return _DecompressedBundle.TryRemove(key, out _);
        }

        /// <summary>
        /// True means _CompressedBundle holds the data and _DecompressedBundle is null; Compress
        /// and Decompress are the only methods here that flip it after construction.
        /// </summary>
        public bool IsCompressed { get; private set; }

        /// <summary>
        /// Compresses all contents of the internal dictionary to save memory.
        /// </summary>
        public void Compress()
        {
            // Nothing to do
            if (IsCompressed)
                return;

            // ToArray snapshots the entries as KeyValuePair<string, object>[], the exact type
            // Decompress casts back to and the binder admits. If serializing any stored value
            // throws, the error is logged and the bundle stays decompressed with its data intact.
            try
            {
                // Copy over data
                KeyValuePair<string, object>[] uncompressedData = (_DecompressedBundle ?? new ConcurrentDictionary<string, object>()).ToArray();

                // Compress data
                _CompressedBundle = SerializeAndCompress(uncompressedData);
            }
            catch (Exception ex)
            {
                // An error occured, so don't compress this bundle
                Logger.Default().Error("Bundle compression failed.", ex);
                // Returning here skips releasing the dictionary and flipping the flag, so a failed
                // compression leaves the bundle usable exactly as before.
                return;
            }

            // Empty uncompressed dictionary
            _DecompressedBundle = null;
            // The dictionary is released and the flag set only after the compressed array has been
            // produced successfully.
            IsCompressed = true;
        }

        /// <summary>
        /// Decompresses all contents of the internal byte array to use the contents.
        /// </summary>
        public void Decompress()
        {
            // The data is not compressed, so do nothing
            if (!IsCompressed)
                return;

            // Decompress
            try
            {
                // A zero-length array comes from Clear on a compressed bundle or from a null
                // serialized payload; it holds no GZip data, so it maps straight to an empty
                // dictionary.
                if (_CompressedBundle.Length == 0)
                {
                    _DecompressedBundle = new ConcurrentDictionary<string, object>();
                }
                else
                {
                    // The type argument must match what Compress and GetObjectData wrote; a
                    // different runtime type makes the cast throw InvalidCastException, which is
                    // caught below.
                    var decompressedData = DecompressAndDeserialize<KeyValuePair<string, object>[]>(_CompressedBundle);
                    _DecompressedBundle = new ConcurrentDictionary<string, object>(decompressedData);
                }
            }
            catch (Exception ex)
            {
                // An error occured, so don't compress this bundle and leave it empty
                Logger.Default().Error("Failed to decompress bundle.", ex);
                // On failure every stored value is lost: the bundle becomes empty but usable, and
                // the compressed bytes are dropped right after.
                _DecompressedBundle = new ConcurrentDictionary<string, object>();
            }

            // Empty compressed data
            _CompressedBundle = null;
            // The flag is cleared even after a failure, so later accessors do not try to
            // decompress the same bytes again.
            IsCompressed = false;
        }

        /// <summary>
        /// Empties the contents of this bundle.
        /// </summary>
        public void Clear()
        {
            // No need to decompress and clear, when we can simply remove all other data
            if (IsCompressed)
                _CompressedBundle = Array.Empty<byte>();
            else
                _DecompressedBundle.Clear();
        }

        #region IReadOnlyBundle members

        /// <summary>
        /// The pattern match succeeds only for a boxed value of exactly this type and does not
        /// convert; for example, after PutInt("a", 5), GetByte("a") returns defaultValue because a
        /// boxed int is not a byte.
        /// </summary>
        public byte GetByte(string key, byte defaultValue = 0)
        {
            CheckIsDecompressed();
            if (_DecompressedBundle.TryGetValue(key, out object value) && value is byte bValue)
            {
                return bValue;
            }
            else
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// On a miss the out value is the type's default and the result is false, which is how a
        /// caller tells a missing key apart from a stored zero.
        /// </summary>
        public bool TryGetByte(string key, out byte value)
        {
            CheckIsDecompressed();
            if (_DecompressedBundle.TryGetValue(key, out object untypedValue) && untypedValue is byte typedValue)
            {
                value = typedValue;
                return true;
            }
            else
            {
                value = 0;
                return false;
            }
        }

        /// <summary>
        /// The indexer overwrites whatever was stored under the key, whatever its type;
        /// PutByte("a", 1) followed by PutString("a", "x") leaves only the string.
        /// </summary>
        public void PutByte(string key, byte value)
        {
            CheckIsDecompressed();
            LogPutValue(key, value);
            _DecompressedBundle[key] = value;
        }

        /// <summary>
        /// Returns the stored array itself, not a copy, so changes the caller makes to it also
        /// change the bundle's content.
        /// </summary>
        public byte[] GetByteArray(string key, byte[] defaultValue = null)
        {
            CheckIsDecompressed();
            if (_DecompressedBundle.TryGetValue(key, out object value) && value is byte[] bValue)
            {
                return bValue;
            }
            else
            {
                return defaultValue;
            }
        }

        public bool TryGetByteArray(string key, out byte[] value)
        {
            CheckIsDecompressed();
            if (_DecompressedBundle.TryGetValue(key, out object untypedValue) && untypedValue is byte[] typedValue)
            {
                value = typedValue;
                return true;
            }
            else
            {
                value = null;
                return false;
            }
        }

        /// <summary>
        /// The array is stored by reference; changes the caller makes to it afterwards show up in
        /// the bundle until it is compressed.
        /// </summary>
        public void PutByteArray(string key, byte[] value)
        {
            CheckIsDecompressed();
            LogPutValue(key, value);
            _DecompressedBundle[key] = value;
        }

        /// <summary>
        /// A missing key, or a value stored under another type, yields defaultValue, which is the
        /// NUL character unless the caller passes one.
        /// </summary>
        public char GetChar(string key, char defaultValue = '\0')
        {
            CheckIsDecompressed();
            if (_DecompressedBundle.TryGetValue(key, out object value) && value is char c)
            {
                return c;
            }
            else
            {
                return defaultValue;
            }
        }

        public bool TryGetChar(string key, out char value)
        {
            CheckIsDecompressed();
            if (_DecompressedBundle.TryGetValue(key, out object untypedValue) && untypedValue is char typedValue)
            {
                value = typedValue;
                return true;
            }
            else
            {
                value = '\0';
                return false;
            }
        }

        public void PutChar(string key, char value)
        {
            CheckIsDecompressed();
            LogPutValue(key, value);
            _DecompressedBundle[key] = value;
        }

        /// <summary>
        /// A stored null string fails the type test, so it also returns defaultValue just like a
        /// missing key.
        /// </summary>
        public string GetString(string key, string defaultValue = null)
        {
            CheckIsDecompressed();
            if (_DecompressedBundle.TryGetValue(key, out object value) && value is string sValue)
            {
                return sValue;
            }
            else
            {
                return defaultValue;
            }
        }

        public bool TryGetString(string key, out string value)
        {
            CheckIsDecompressed();
            if (_DecompressedBundle.TryGetValue(key, out object untypedValue) && untypedValue is string typedValue)
            {
                value = typedValue;
                return true;
            }
            else
            {
                value = null;
                return false;
            }
        }

        public void PutString(string key, string value)
        {
            CheckIsDecompressed();
            LogPutValue(key, value);
            _DecompressedBundle[key] = value;
        }

        /// <summary>
        /// A value stored with PutDouble is not returned here; for example, PutDouble("x", 1.0)
        /// followed by GetFloat("x") gives 0f.
        /// </summary>
        public float GetFloat(string key, float defaultValue = 0f)
        {
            CheckIsDecompressed();
            if (_DecompressedBundle.TryGetValue(key, out object value) && value is float f)
            {
                return f;
            }
            else
            {
                return defaultValue;
            }
        }

        public bool TryGetFloat(string key, out float value)
        {
            CheckIsDecompressed();
            if (_DecompressedBundle.TryGetValue(key, out object untypedValue) && untypedValue is float typedValue)
            {
                value = typedValue;
                return true;
            }
            else
            {
                value = 0f;
                return false;
            }
        }

        public void PutFloat(string key, float value)
        {
            CheckIsDecompressed();
            LogPutValue(key, value);
            _DecompressedBundle[key] = value;
        }

        public double GetDouble(string key, double defaultValue = 0.0)
        {
            CheckIsDecompressed();
            if (_DecompressedBundle.TryGetValue(key, out object value) && value is double d)
            {
                return d;
            }
            else
            {
                return defaultValue;
            }
        }

        public bool TryGetDouble(string key, out double value)
        {
            CheckIsDecompressed();
            if (_DecompressedBundle.TryGetValue(key, out object untypedValue) && untypedValue is double typedValue)
            {
                value = typedValue;
                return true;
            }
            else
            {
                value = 0.0;
                return false;
            }
        }

        public void PutDouble(string key, double value)
        {
            CheckIsDecompressed();
            LogPutValue(key, value);
            _DecompressedBundle[key] = value;
        }

        /// <summary>
        /// Signed and unsigned types are kept apart: a value stored with PutUnsignedShort is not
        /// returned by GetShort, even when it would fit.
        /// </summary>
        public short GetShort(string key, short defaultValue = 0)
        {
            CheckIsDecompressed();
            if (_DecompressedBundle.TryGetValue(key, out object value) && value is short s)
            {
                return s;
            }
            else
            {
                return defaultValue;
            }
        }

        public bool TryGetShort(string key, out short value)
        {
            CheckIsDecompressed();
            if (_DecompressedBundle.TryGetValue(key, out object untypedValue) && untypedValue is short typedValue)
            {
                value = typedValue;
                return true;
            }
            else
            {
                value = 0;
                return false;
            }
        }

        public void PutShort(string key, short value)
        {
            CheckIsDecompressed();
            LogPutValue(key, value);
            _DecompressedBundle[key] = value;
        }

        /// <summary>
        /// Widening does not happen either: a value stored with PutInt is not found by GetLong or
        /// TryGetLong.
        /// </summary>
        public int GetInt(string key, int defaultValue = 0)
        {
            CheckIsDecompressed();
            if (_DecompressedBundle.TryGetValue(key, out object value) && value is int i)
            {
                return i;
            }
            else
            {
                return defaultValue;
            }
        }

        public bool TryGetInt(string key, out int value)
        {
            CheckIsDecompressed();
            if (_DecompressedBundle.TryGetValue(key, out object untypedValue) && untypedValue is int typedValue)
            {
                value = typedValue;
                return true;
            }
            else
            {
                value = 0;
                return false;
            }
        }

        public void PutInt(string key, int value)
        {
            CheckIsDecompressed();
            LogPutValue(key, value);
            _DecompressedBundle[key] = value;
        }

        public long GetLong(string key, long defaultValue = 0L)
        {
            CheckIsDecompressed();
            if (_DecompressedBundle.TryGetValue(key, out object value) && value is long l)
            {
                return l;
            }
            else
            {
                return defaultValue;
            }
        }

        public bool TryGetLong(string key, out long value)
        {
            CheckIsDecompressed();
            if (_DecompressedBundle.TryGetValue(key, out object untypedValue) && untypedValue is long typedValue)
            {
                value = typedValue;
                return true;
            }
            else
            {
                value = 0L;
                return false;
            }
        }

        public void PutLong(string key, long value)
        {
            CheckIsDecompressed();
            LogPutValue(key, value);
            _DecompressedBundle[key] = value;
        }

        public ushort GetUnsignedShort(string key, ushort defaultValue = 0)
        {
            CheckIsDecompressed();
            if (_DecompressedBundle.TryGetValue(key, out object value) && value is ushort us)
            {
                return us;
            }
            else
            {
                return defaultValue;
            }
        }

        public bool TryGetUnsignedShort(string key, out ushort value)
        {
            CheckIsDecompressed();
            if (_DecompressedBundle.TryGetValue(key, out object untypedValue) && untypedValue is ushort typedValue)
            {
                value = typedValue;
                return true;
            }
            else
            {
                value = 0;
                return false;
            }
        }

        public void PutUnsignedShort(string key, ushort value)
        {
            CheckIsDecompressed();
            LogPutValue(key, value);
            _DecompressedBundle[key] = value;
        }

        public uint GetUnsignedInt(string key, uint defaultValue = 0)
        {
            CheckIsDecompressed();
            if (_DecompressedBundle.TryGetValue(key, out object value) && value is uint ui)
            {
                return ui;
            }
            else
            {
                return defaultValue;
            }
        }

        public bool TryGetUnsignedInt(string key, out uint value)
        {
            CheckIsDecompressed();
            if (_DecompressedBundle.TryGetValue(key, out object untypedValue) && untypedValue is uint typedValue)
            {
                value = typedValue;
                return true;
            }
            else
            {
                value = 0;
                return false;
            }
        }

        public void PutUnsignedInt(string key, uint value)
        {
            CheckIsDecompressed();
            LogPutValue(key, value);
            _DecompressedBundle[key] = value;
        }

        /// <summary>
        /// The default literal 0L is converted implicitly to ulong zero.
        /// </summary>
        public ulong GetUnsignedLong(string key, ulong defaultValue = 0L)
        {
            CheckIsDecompressed();
            if (_DecompressedBundle.TryGetValue(key, out object value) && value is ulong ul)
            {
                return ul;
            }
            else
            {
                return defaultValue;
            }
        }

        public bool TryGetUnsignedLong(string key, out ulong value)
        {
            CheckIsDecompressed();
            if (_DecompressedBundle.TryGetValue(key, out object untypedValue) && untypedValue is ulong typedValue)
            {
                value = typedValue;
                return true;
            }
            else
            {
                value = 0L;
                return false;
            }
        }

        public void PutUnsignedLong(string key, ulong value)
        {
            CheckIsDecompressed();
            LogPutValue(key, value);
            _DecompressedBundle[key] = value;
        }

        /// <summary>
        /// Because false is also the default, TryGetBool is the only way to tell a stored false
        /// from a missing key.
        /// </summary>
        public bool GetBool(string key, bool defaultValue = false)
        {
            CheckIsDecompressed();
            if (_DecompressedBundle.TryGetValue(key, out object value) && value is bool b)
            {
                return b;
            }
            else
            {
                return defaultValue;
            }
        }

        public bool TryGetBool(string key, out bool value)
        {
            CheckIsDecompressed();
            if (_DecompressedBundle.TryGetValue(key, out object untypedValue) && untypedValue is bool typedValue)
            {
                value = typedValue;
                return true;
            }
            else
            {
                value = false;
                return false;
            }
        }

        public void PutBool(string key, bool value)
        {
            CheckIsDecompressed();
            LogPutValue(key, value);
            _DecompressedBundle[key] = value;
        }

        /// <summary>
        /// Any stored value whose runtime type implements ISerializable matches, whichever Put
        /// method stored it.
        /// </summary>
        public ISerializable GetSerializable(string key, ISerializable defaultValue = null)
        {
            CheckIsDecompressed();
            if (_DecompressedBundle.TryGetValue(key, out object value) && value is ISerializable s)
            {
                return s;
            }
            else
            {
                return defaultValue;
            }
        }

        public bool TryGetSerializable(string key, out ISerializable value)
        {
            CheckIsDecompressed();
            if (_DecompressedBundle.TryGetValue(key, out object untypedValue) && untypedValue is ISerializable typedValue)
            {
                value = typedValue;
                return true;
            }
            else
            {
                value = null;
                return false;
            }
        }

        public void PutSerializable(string key, ISerializable value)
        {
            CheckIsDecompressed();
            LogPutValue(key, value);
            _DecompressedBundle[key] = value;
        }

        /// <summary>
        /// Returns the nested bundle reference that was stored, not a copy.
        /// </summary>
        public IReadOnlyBundle GetBundle(string key, IReadOnlyBundle defaultValue = null)
        {
            CheckIsDecompressed();
            if (_DecompressedBundle.TryGetValue(key, out object value) && value is IReadOnlyBundle b)
            {
                return b;
            }
            else
            {
                return defaultValue;
            }
        }

        public bool TryGetBundle(string key, out IReadOnlyBundle value)
        {
            CheckIsDecompressed();
            if (_DecompressedBundle.TryGetValue(key, out object untypedValue) && untypedValue is IReadOnlyBundle typedValue)
            {
                value = typedValue;
                return true;
            }
            else
            {
                value = null;
                return false;
            }
        }

        /// <summary>
        /// The nested bundle is stored by reference, so later changes made through it are visible
        /// from this bundle; Bundle is one of the types the binder lets the formatter read back.
        /// </summary>
        public void PutBundle(string key, IReadOnlyBundle value)
        {
            CheckIsDecompressed();
            LogPutValue(key, value);
            _DecompressedBundle[key] = value;
        }

        #endregion

        #endregion

        #region Methods

        /// <summary>
        /// Decompresses if compressed.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void CheckIsDecompressed()
        {
            // Every accessor calls this first, so callers never have to call Decompress
            // themselves; the cost is one full unzip and deserialize on the first access after
            // Compress or after deserialization.
            if (IsCompressed || _DecompressedBundle == null)
                Decompress();
        }
        /// <summary>
        /// Serializes and compresses the given object, so that it uses less memory.
        /// </summary>
        /// <param name="obj">The object to process</param>
        /// <remarks>
        /// The object must have an <see cref="SerializableAttribute"/>.
        /// </remarks>
        /// <exception cref="SerializationException"></exception>
        /// <exception cref="IOException"></exception>
        /// <exception cref="ArgumentNullException"/>
        private static byte[] SerializeAndCompress(object obj)
        {
            // Compress and GetObjectData always pass an array, possibly empty, so this guard does
            // not trigger from the calls in this class.
            if (obj == null)
                throw new ArgumentNullException(nameof(obj));

            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen keeps the MemoryStream alive after the GZip stream is disposed.
                // Disposing it at the end of the inner using flushes the last compressed block and
                // the footer, which is why ToArray is called only after that block ends.
                using (GZipStream compressionStream = new GZipStream(ms, CompressionMode.Compress, true))
                {
                    // Writing uses a formatter without a binder; the type restriction applies only
                    // when data is read back.
                    BinaryFormatter formatter = new BinaryFormatter();
                    formatter.Serialize(compressionStream, obj);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Decompresses and deserializes the given data.
        /// </summary>
        /// <typeparam name="T">Expected type</typeparam>
        /// <param name="data">The data to process</param>
        /// <exception cref="SerializationException"></exception>
        /// <exception cref="IOException"></exception>
        /// <exception cref="InvalidCastException"/>
        /// <exception cref="ArgumentNullException"/>
        private static T DecompressAndDeserialize<T>(byte[] data)
        {
            // Decompress filters out empty arrays before calling, so the GZip stream is never
            // handed zero bytes from within this class.
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            using (MemoryStream ms = new MemoryStream(data))
            {
                using (GZipStream compressionStream = new GZipStream(ms, CompressionMode.Decompress, true))
                {
                    // Because the binder throws for every type outside its list, a stored value of
                    // any other named type cannot be read back; Decompress then catches the
                    // exception and leaves the bundle empty.
                    BinaryFormatter formatter = new BinaryFormatter { Binder = new BundleSerializationBinder() };
                    // The cast to T throws InvalidCastException when the graph's root has another
                    // type; callers in this class always pass KeyValuePair<string, object>[].
                    return (T)formatter.Deserialize(compressionStream);
                }
            }
        }

        /// <summary>
        /// Lets the formatter read only the types a bundle stores: its key-value pairs and nested
        /// bundles. Plain values, strings and byte arrays are read without asking the binder. Any
        /// other type is refused.
        /// </summary>
        private sealed class BundleSerializationBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Type.GetType returns null for a name it cannot resolve, and null matches none of
                // the allowed types, so such a name falls through to the throw.
                Type type = Type.GetType(typeName + ", " + assemblyName);
                // Types are compared exactly, so a subclass or another generic shape such as
                // KeyValuePair<string, int> is refused.
                if (type == typeof(KeyValuePair<string, object>) || type == typeof(KeyValuePair<string, object>[]) || type == typeof(Bundle))
                    return type;

                throw new SerializationException("Type not allowed in a bundle: " + typeName);
            }
        }

        /// <summary>
        /// With the Conditional attribute the calls, including evaluation of their arguments, are
        /// removed from builds without DEBUG defined, so boxing a value for logging costs nothing
        /// there.
        /// </summary>
        [Conditional("DEBUG")]
        private void LogPutValue(string key, object value)
        {
            // Concatenating a null string gives an empty text, so a null value logs as "Value="
            // with nothing after it.
            Logger.Default().Debug("Save view state: Key=" + key + ", Value=" + (value == null ? null : value.ToString()));
        }

        #endregion

        #region ISerializable

        /// <summary>
        /// The clone gets a new BundleId from the property initializer and keeps the source's
        /// compression state.
        /// </summary>
        public object Clone()
        {
            if (IsCompressed)
            {
                // The bytes are copied because the private constructor keeps the array by
                // reference; values unpacked later from the clone are separate objects from the
                // source's values.
                byte[] newBundleData = new byte[_CompressedBundle.Length];
                _CompressedBundle.CopyTo(newBundleData, 0);
                return new Bundle(newBundleData);
            }
            else
            {
                // This is a shallow copy: reference values such as byte arrays and nested bundles
                // are shared between the original and the clone.
                Dictionary<string, object> dictCopy = new Dictionary<string, object>(_DecompressedBundle.Count);
                // Enumerating a ConcurrentDictionary does not lock it, so entries added or removed
                // during the loop may or may not appear in the copy.
                foreach ((string key, object paraValue) in _DecompressedBundle)
                    dictCopy.Add(key, paraValue);
                return new Bundle(dictCopy);
            }
        }

        /// <inheritdoc/>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Serialize and compress to save memory, especially when saving things to disk,
            // this will save a huge amount of disk space.

            if (IsCompressed)
            {
                // Data that is already compressed is written as-is, without serializing it again.
                info.AddValue(SERIALIZATION_KEY_DATA, _CompressedBundle);
            }
            else
            {
                // The bundle itself stays decompressed; the compressed bytes exist only in the
                // serialization stream. Unlike Compress, an exception from SerializeAndCompress is
                // not caught here and reaches the caller of the formatter.
                KeyValuePair<string, object>[] data = (_DecompressedBundle ?? new ConcurrentDictionary<string, object>()).ToArray();
                info.AddValue(SERIALIZATION_KEY_DATA, SerializeAndCompress(data));
            }
        }

        #endregion
    }
}
