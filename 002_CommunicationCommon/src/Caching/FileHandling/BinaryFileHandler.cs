using System;
using System.IO;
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
                    if (stream.Length <= 0)
                    {
                        item = default;
                    }
                    else
                    {
                        var bf = new BinaryFormatter();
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

    }
}
