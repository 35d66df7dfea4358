/*
 * Writes ExtendedOpcServerSettings as the versioned XML that the deserializer reads back, either
 * to a file path or to a caller's StreamWriter, and reports the outcome as an ExportResult rather
 * than throwing. Both public overloads validate their input, then run on a worker thread and catch
 * and log any exception. The path overload prepares the directory, removes an existing file and
 * opens a file stream, then joins the StreamWriter path. That path builds an XDocument with
 * GetDocumentForSerialization and writes it with SaveToFileAsync. The version written is always 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using log4net;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Plugins.OpcServer.Config;
using Visualization.App.Properties;

namespace Visualization.App.Model.Plugins.OpcServer.IO
{
    internal sealed class OpcServerSettingsXmlSerializer
        : IOpcServerSettingsSerializer
    {
        private readonly ILog _Logger = Logging.Logger.Default();

        /// <summary>
        /// A null settings object maps to NothingToExport and a blank path to InvalidPath; neither
        /// case starts a task or touches the disk.
        /// </summary>
        public async Task<ExportResult> SerializeAsync(ExtendedOpcServerSettings settings, string targetFilePath)
        {
            if (settings == null)
            {
                return ExportResult.FromError(ExportResultCode.NothingToExport, new ArgumentNullException(nameof(settings)));
            }
            
            if (string.IsNullOrWhiteSpace(targetFilePath))
            {
                return ExportResult.FromError(ExportResultCode.InvalidPath, new ArgumentNullException(nameof(targetFilePath)));
            }

            return await Task.Run(async () =>
            {
                try
                {
                    await SerializeSettingsAsync(settings, targetFilePath).ConfigureAwait(false);
                    
                    return ExportResult.FromSuccess();
                }
                catch (Exception e)
                {
                    _Logger.Error($"[{nameof(OpcServerSettingsXmlSerializer)}.{nameof(SerializeAsync)}] Failed to serialize schema page.", e);
                    return ExportResult.FromException(e);
                }
            }).ConfigureAwait(false);
        }
        
        /// <summary>
        /// The given StreamWriter is closed when writing ends, because the XmlWriter in
        /// SaveToFileAsync uses CloseOutput, so the caller cannot keep writing to it afterwards.
        /// </summary>
        public async Task<ExportResult> SerializeAsync(ExtendedOpcServerSettings settings, StreamWriter stream)
        {
            if (settings == null)
            {
                return ExportResult.FromError(ExportResultCode.NothingToExport, new ArgumentNullException(nameof(settings)));
            }
            
            if (stream == null)
            {
                return ExportResult.FromError(ExportResultCode.InvalidPath, new ArgumentNullException(nameof(stream)));
            }
            
            return await Task.Run(async () =>
            {
                try
                {
                    await SerializeSettingsAsync(settings, stream).ConfigureAwait(false);
                    
                    return ExportResult.FromSuccess();
                }
                catch (Exception e)
                {
                    _Logger.Error($"[{nameof(OpcServerSettingsXmlSerializer)}.{nameof(SerializeAsync)}] Failed to serialize schema page.", e);
                    return ExportResult.FromException(e);
                }
            }).ConfigureAwait(false);
        }
        
        private async Task SerializeSettingsAsync(ExtendedOpcServerSettings settings, string targetFilePath)
        {
            _Logger.Info($"[{nameof(OpcServerSettingsXmlSerializer)}.{nameof(SerializeSettingsAsync)}] filePath={targetFilePath}");

            // GetFullPath first resolves a relative path against the current directory, so the
            // directory check sees an absolute folder.
            CreateMissingDirectories(Path.GetFullPath(targetFilePath));
            
            // The old file is removed so that the new document starts from a fresh file. A failed
            // delete is only logged, and writing still goes ahead through File.Create.
            if (File.Exists(targetFilePath))
            {
                try
                {
                    File.Delete(targetFilePath);
                }
                catch (Exception e)
                {
                    _Logger.Warn($"[{nameof(OpcServerSettingsXmlSerializer)}.{nameof(SerializeSettingsAsync)}] Failed to delete existing file: " + e.Message);
                }
            }

            var fileStream = File.Create(targetFilePath);
            try
            {
                var writer = new StreamWriter(fileStream);
                await SerializeSettingsAsync(settings, writer).ConfigureAwait(false);
            }
            finally
            {
                // Disposing in finally releases the file handle even if building or writing the
                // document throws.
                await fileStream.DisposeAsync().ConfigureAwait(false);
            }
        }

        private async Task SerializeSettingsAsync(ExtendedOpcServerSettings settings, StreamWriter stream)
        {
            _Logger.Info($"[{nameof(OpcServerSettingsXmlSerializer)}.{nameof(SerializeSettingsAsync)}]");
            await SaveToFileAsync(GetDocumentForSerialization(settings), stream).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds the declaration, then the OpcServerConfiguration root with Version as its first
        /// child, then a single StaticNodesConfiguration section. This is exactly the shape
        /// VersionOneParser checks for.
        /// </summary>
        private static XDocument GetDocumentForSerialization(ExtendedOpcServerSettings settings)
        {
            var document = GetDocument();
            var rootWithVersionElement = GetRootWithVersionElement();
            
            var staticNodeConfigurationElement = ConvertStaticNodeConfigurations(settings.StaticNodeConfigurations);
            
            document.AddFirst(rootWithVersionElement);
            rootWithVersionElement.Add(staticNodeConfigurationElement);

            return document;
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static XDocument GetDocument()
        {
            return new XDocument(new XDeclaration("1.0", "utf-8", null));
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static XElement GetRootWithVersionElement()
        {
            var rootElement = new XElement(XNamespace.None + "OpcServerConfiguration");
            // The version is fixed at 1; ParseXml on the reading side warns about any other value.
            rootElement.AddFirst(new XElement(XNamespace.None + "Version") { Value = 1.ToString(CultureInfo.InvariantCulture) });

            return rootElement;
        }
        
        private static XElement ConvertStaticNodeConfigurations(IReadOnlyList<StaticNodeConfiguration> staticNodeConfiguration)
        {
            var root = new XElement(XNamespace.None + "StaticNodesConfiguration");

            // Null entries are skipped, so the written node count can be smaller than the list;
            // otherwise the order is kept.
            foreach (var config in staticNodeConfiguration)
            {
                if (config == null) continue;

                var e = ConvertStaticNodeConfiguration(config);
                root.Add(e);
            }
            
            return root;
        }

        /// <summary>
        /// All six fields are always written, with null strings as empty elements. The deserializer
        /// treats blanks as missing, so a null Caption comes back as null after a round trip.
        /// Doubles use the invariant culture, so 12.5 is written as 12.5 and never as 12,5.
        /// </summary>
        private static XElement ConvertStaticNodeConfiguration(StaticNodeConfiguration staticNode)
        {
            var element = new XElement(XNamespace.None + "StaticNode");
            element.Add(new XElement(XNamespace.None + "Position") { Value = staticNode.Position.ToString(CultureInfo.InvariantCulture) });
            element.Add(new XElement(XNamespace.None + "Caption") { Value = staticNode.Caption ?? string.Empty });
            element.Add(new XElement(XNamespace.None + "AssignedId") { Value = staticNode.AssignedId ?? string.Empty });
            element.Add(new XElement(XNamespace.None + "InstrumentRangeMin") { Value = staticNode.InstrumentRangeMin.ToString(CultureInfo.InvariantCulture) });
            element.Add(new XElement(XNamespace.None + "InstrumentRangeMax") { Value = staticNode.InstrumentRangeMax.ToString(CultureInfo.InvariantCulture) });
            element.Add(new XElement(XNamespace.None + "Unit") { Value = staticNode.Unit ?? string.Empty });

            return element;
        }

        /// <summary>
        /// Takes the full file path and works on its directory part. If creating the folder with
        /// adjusted permissions fails, Directory.CreateDirectory creates it, along with any missing
        /// parents, with default permissions.
        /// </summary>
        private static void CreateMissingDirectories(string targetFilePath)
        {
            var dir = Path.GetDirectoryName(targetFilePath);
            if (Directory.Exists(dir))
            {
                return;
            }
            
            var owner = dir;
            var permissionsCorrected = false;
            if (!Logging.DirectoryUtil.TryCreateDirectoryWithPermissions(owner, out permissionsCorrected))
            {
                Logging.Logger.Default().Warn($"Try to create missing directories without correcting permissions.");
                Directory.CreateDirectory(dir);
            }
        }

        private static async Task SaveToFileAsync(XDocument document, TextWriter streamWriter)
        {
            // Async must be set for the WriteToAsync and FlushAsync calls below to be allowed.
            // CloseOutput closes the passed TextWriter when the using block disposes the
            // XmlWriter.
            var settings = new XmlWriterSettings
            {
                Indent = true,
                Async = true,
                CloseOutput = true,
                Encoding = Encoding.UTF8
            };
            
            using (var writer = XmlWriter.Create(streamWriter, settings))
            {
                await document.WriteToAsync(writer, System.Threading.CancellationToken.None).ConfigureAwait(false);
                await writer.FlushAsync().ConfigureAwait(false);
            }
        }
    }
}
