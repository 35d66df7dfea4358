/*
 * Reads the OPC server static node settings from an XML file or a StreamReader into
 * ExtendedOpcServerSettings, and reports the outcome as an ImportResult instead of throwing. Both
 * public entry points load an XDocument on a worker thread and hand it to ParseXml. ParseXml
 * checks the Version value and then builds the node list with VersionOneParser. Any exception
 * along the way is logged and turned into an error result with null settings. Only the file-path
 * entry can write a backup copy of the loaded document, either when parsing fails or when the
 * stored version is not 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using log4net;
using Plugin.OPC.Server.Configuration;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Plugins.OpcServer.Config;
using Visualization.App.Properties;
using Visualization.App.Utils;

namespace Visualization.App.Model.Plugins.OpcServer.IO
{
    internal class OpcServerSettingsXmlDeserializer
        : IOpcServerSettingsDeserializer
    {
        private readonly ILog _Logger = Logging.Logger.Default();

        /// <summary>
        /// The two flags control backups: doCreateBackupOnException copies the loaded XML after a
        /// failed parse, and doSaveMigratedFile copies it when the version is not 1. A blank path
        /// returns InvalidPath without touching the disk.
        /// </summary>
        public async Task<(ImportResult result, ExtendedOpcServerSettings settings)> DeserializeAsync(string filePath,
            bool doCreateBackupOnException, bool doSaveMigratedFile)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return (ImportResult.FromError(ImportResultCode.InvalidPath, new ArgumentException("filePath was null or empty.")), null);
            }
            
            return await Task.Run(async () =>
            {
                _Logger.Info($"[DeserializeAsync] filePath={filePath}");
                
                // Declared outside the try so the catch can tell whether loading produced an
                // XDocument. If XDocument.Load itself throws, for example on a missing file or
                // malformed XML, this stays null and no backup is written, since there is no
                // parsed document to copy.
                XDocument loadedDocument = null;
                try
                {
                    loadedDocument = GetDocument(filePath);
                    return await ParseXml(loadedDocument, filePath, doSaveMigratedFile).ConfigureAwait(false);
                }
                catch (Exception innerException)
                {
                    _Logger.Error("[DeserializeAsync] Failed to deserialize static node configuration.", innerException);

                    if (doCreateBackupOnException && loadedDocument != null)
                    {
                        await CreateBackupAsync(loadedDocument, filePath).ConfigureAwait(false);
                    }

                    return (ImportResult.FromException(innerException), null);
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Follows the same flow as the path overload, but with no file path ParseXml never creates
        /// a backup, whatever the version. A null reader is reported as InvalidPath.
        /// </summary>
        public async Task<(ImportResult, ExtendedOpcServerSettings)> DeserializeAsync(StreamReader streamReader)
        {
            if (streamReader == null)
            {
                return (ImportResult.FromError(ImportResultCode.InvalidPath, new ArgumentNullException(nameof(streamReader))), null);
            }

            return await Task.Run(async () =>
            {
                _Logger.Info("[DeserializeAsync]");
                try
                {
                    XDocument loadedDocument = GetDocument(streamReader);
                    return await ParseXml(loadedDocument).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    _Logger.Error("[DeserializeAsync] Failed to deserialize static node configuration.", e);
                    return (ImportResult.FromException(e), null);
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// A missing Version throws FormatException, which both callers catch. Any version other
        /// than 1, for example 2, is only logged and optionally backed up, then still read with the
        /// version-one rules. When nothing throws, the result is always FromSuccessNoDataSource.
        /// </summary>
        private async Task<(ImportResult result, ExtendedOpcServerSettings settings)> ParseXml(XDocument loadedDocument, string filePath = null, bool doSaveMigratedFile = false)
        {
            int? version = GetVersion(loadedDocument);

            ExtendedOpcServerSettings settings = null;

            if (version == null)
            {
                throw new FormatException("Version could not be found in the XML.");
            }
            else
            {
                if (version != 1)
                {
                    _Logger.Warn($"Found version = {version}, current supported = {1}.");

                    // The backup is written before parsing, so the stored copy exists even if
                    // VersionOneParser then throws.
                    if (doSaveMigratedFile && filePath != null)
                    {
                        await CreateBackupAsync(loadedDocument, filePath).ConfigureAwait(false);
                    }
                }

                settings = VersionOneParser.Parse(loadedDocument);
            }

            return (ImportResult.FromSuccessNoDataSource(), settings);
        }

        private static XDocument GetDocument(string filePath) => XDocument.Load(filePath);
        private static XDocument GetDocument(StreamReader reader) => XDocument.Load(reader);

        /// <summary>
        /// Reads Version from the root through TryGetInt. An absent or non-integer value yields
        /// null rather than an exception, which leaves the decision to ParseXml.
        /// </summary>
        private static int? GetVersion(XDocument document)
        {
            XElement root = document.Root;
            if (root == null)
            {
                throw new FormatException("Root element was empty!");
            }

            bool gotVersion = root.TryGetInt("Version", out var version);
            return gotVersion ? version : (int?)null;
        }

        private async Task CreateBackupAsync(XDocument document, string originalFilePath)
        {
            if (string.IsNullOrWhiteSpace(originalFilePath))
            {
                return;
            }

            // For example, settings.xml becomes settings.xml.backup, and that candidate is passed
            // to FileUtils.NextAvailableFilename, whose result is the path actually written.
            var backupFilePath = originalFilePath + ".backup";
            backupFilePath = global::Common.Util.FileUtils.NextAvailableFilename(backupFilePath);

            _Logger.Info("Creating OPC config backup: " + backupFilePath);
            await SaveDocumentAsync(document, backupFilePath).ConfigureAwait(false);
        }

        private async Task SaveDocumentAsync(XDocument doc, string filePath)
        {
            _Logger.Info("Saving file: " + filePath);

            // Async is required for the WriteToAsync and FlushAsync calls below. CloseOutput makes
            // disposing the XmlWriter close the file it opened, so the using block releases the
            // backup file.
            var settings = new XmlWriterSettings
            {
                Indent = true,
                Async = true,
                CloseOutput = true,
                Encoding = Encoding.UTF8
            };
                            
            using (var writer = XmlWriter.Create(filePath, settings))
            {
                await doc.WriteToAsync(writer, System.Threading.CancellationToken.None).ConfigureAwait(false);
                await writer.FlushAsync().ConfigureAwait(false);
            }
        }
        
        /// <summary>
        /// Expects the layout the serializer writes: an OpcServerConfiguration root, a
        /// StaticNodesConfiguration child, and zero or more StaticNode elements inside it.
        /// </summary>
        private static class VersionOneParser
        {
            internal static ExtendedOpcServerSettings Parse(XDocument document)
            {
                var configurations = new List<StaticNodeConfiguration>();

                var root = document.Root;

                // A null root and a wrong root name both throw FileFormatException; with a null
                // root the message simply ends after the colon.
                if (root?.Name != "OpcServerConfiguration")
                {
                    throw new FileFormatException("Invalid root element: " + root?.Name.ToString());
                }

                // GetNodes is a lazy iterator, so its FormatException for a missing
                // StaticNodesConfiguration surfaces only here, when enumeration starts.
                foreach (var node in GetNodes(root))
                {
                    configurations.Add(node);
                }

                // An empty StaticNodesConfiguration is accepted; it only logs a warning and yields
                // settings with an empty list.
                if (configurations.Count == 0)
                {
                    Logging.Logger.Default().Warn("[OpcServerSettingsXmlDeserializer.Parse] Parsed node static configuration without any node.");
                }
                
                return new ExtendedOpcServerSettings(configurations);
            }

            private static IEnumerable<StaticNodeConfiguration> GetNodes(XElement root)
            {
                var staticNodesConfiguration = root.Element("StaticNodesConfiguration");
                if (staticNodesConfiguration == null)
                {
                    throw new FormatException("No StaticNodesConfiguration element found!");
                }

                var nodes = staticNodesConfiguration.Elements("StaticNode");
                foreach (var node in nodes)
                {
                    yield return GetNode(node);
                }
            }

            /// <summary>
            /// Every field is optional: a missing or unparsable value keeps the default (Position
            /// 0, ranges 0.0, strings null). Blank strings also count as missing, so an empty
            /// Caption written by the serializer reads back as null.
            /// </summary>
            private static StaticNodeConfiguration GetNode(XElement nodeElement)
            {
                var config = new StaticNodeConfiguration();
                
                if (nodeElement.TryGetInt("Position", out var position))
                {
                    config.Position = position;
                }

                if (nodeElement.TryGetString("Caption", out var caption) && !string.IsNullOrWhiteSpace(caption))
                {
                    config.Caption = caption;
                }

                if (nodeElement.TryGetString("AssignedId", out var assignedId) && !string.IsNullOrWhiteSpace(assignedId))
                {
                    // Only AssignedId is trimmed, for example " P-01 " becomes "P-01"; Caption and
                    // Unit keep any surrounding spaces.
                    config.AssignedId = assignedId.Trim();
                }

                if (nodeElement.TryGetDouble("InstrumentRangeMin", out var rangeMin))
                {
                    config.InstrumentRangeMin = rangeMin;
                }

                if (nodeElement.TryGetDouble("InstrumentRangeMax", out var rangeMax))
                {
                    config.InstrumentRangeMax = rangeMax;
                }

                if (nodeElement.TryGetString("Unit", out var unit) && !string.IsNullOrWhiteSpace(unit))
                {
                    config.Unit = unit;
                }
                
                return config;
            }
        }
    }
}
