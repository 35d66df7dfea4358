/*
 * Writes single objects to files with BinaryFormatter and reads them back, reporting success as a
 * bool instead of throwing. Reading goes through a nested binder that resolves each type named in
 * the file and rejects any outside an allowed set, so the read fails rather than building it;
 * writing uses no binder. Errors are logged and turned into false with a default item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

using log4net;

using Logging;

namespace Communication.Common.Caching.FileHandling
{
    public class BinaryFileHandler
    {

        private readonly ILog _Logger = Logger.Default();

        public bool TryDeserialize<T>(string directoryPath, string fileName, out T item)
        {
            var resultFile = Path.Combine(directoryPath, fileName);

            // A missing file is a normal miss: warn, return false and give the caller a default
            // item.
            if (!File.Exists(resultFile))
            {
                _Logger.Warn("The given file was not found! File: " + resultFile);
                item = default;
                return false;
            }

            var deserializeResult = false;
            using (var stream = new FileStream(resultFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                try
                {
                    // An empty file also yields false with a default item, without invoking the
                    // formatter.
                    if (stream.Length <= 0)
                    {
                        item = default;
                    }
                    else
                    {
                        var bf = new BinaryFormatter { Binder = new CacheTypesBinder() };
                        // A disallowed type throws from the binder and lands in the catch below,
                        // as does a stored object that is not a T.
                        item = (T) bf.Deserialize(stream);
                        deserializeResult = true;
                    }
                }
                catch (Exception e)
                {
                    _Logger.Error("Failed to deserialize file " + resultFile + ". Reason: " + e.Message);
                    item = default;
                }
                finally
                {
                    stream.Close();
                }
            }

            return deserializeResult;
        }

        public bool TrySerialize(string directoryPath, string fileName, object item)
        {
            // Creates the target directory on demand; if that fails, nothing is written.
            if (!Directory.Exists(directoryPath))
            {
                if (!DirectoryUtil.TryCreateDirectoryWithPermissions(directoryPath, out _))
                {
                    _Logger.Error("Failed to create directory '" + directoryPath + "'");
                    return false;
                }
            }

            var serializeResult = false;

            var resultFile = Path.Combine(directoryPath, fileName);

            // FileMode.Create truncates any existing file, so each save replaces the previous
            // content for that name.
            using (var stream = new FileStream(resultFile, FileMode.Create))
            {
                var bf = new BinaryFormatter();
                try
                {
                    bf.Serialize(stream, item);
                    serializeResult = true;
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to serialize file " + resultFile + ". Reason: " + e.Message);
                    serializeResult = false;
                }
                finally
                {
                    stream.Close();
                }
            }

            return serializeResult;
        }

        /// <summary>
        /// Lets a file bring back only the types that caches hold: those of this library and of the
        /// assemblies built on it, enums, primitives and the few system types they carry. Any other
        /// type stops the read before an object of it is made.
        /// </summary>
        private sealed class CacheTypesBinder : SerializationBinder
        {
            /// <summary>
            /// The last entry is the generic definition behind EqualityComparer&lt;int&gt;.Default,
            /// so a dictionary carrying that comparer type can be read back.
            /// </summary>
            private static readonly Type[] SYSTEM_TYPES =
            {
                typeof(string), typeof(DateTimeOffset), typeof(List<>), typeof(Dictionary<,>), typeof(KeyValuePair<,>),
                typeof(ValueTuple<,>), EqualityComparer<int>.Default.GetType().GetGenericTypeDefinition()
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                // Type.GetType returns null for an unresolvable name, which is rejected the same
                // way as a disallowed type.
                var type = Type.GetType(typeName + ", " + assemblyName);
                if (type == null || !IsCacheType(type))
                {
                    throw new SerializationException("Type not allowed in a cache file: " + typeName);
                }

                return type;
            }

            private static bool IsCacheType(Type type)
            {
                // Arrays are judged by element type; a closed generic passes only if its
                // definition and every type argument pass, so List<string> passes since List<> and
                // string are both listed.
                if (type.IsArray) return IsCacheType(type.GetElementType());
                if (type.IsGenericType && !type.IsGenericTypeDefinition)
                {
                    return IsCacheType(type.GetGenericTypeDefinition()) && type.GetGenericArguments().All(IsCacheType);
                }

                var ownAssembly = typeof(BinaryFileHandler).Assembly;
                // Beyond the list, a type passes if it lives in this library or in an assembly
                // that references this library by name.
                return type.IsPrimitive || type.IsEnum || SYSTEM_TYPES.Contains(type) || type.Assembly == ownAssembly
                       || type.Assembly.GetReferencedAssemblies().Any(a => a.Name == ownAssembly.GetName().Name);
            }
        }

    }
}
