/*
 * Loads a system schema from an XML file by reading the root Version value and choosing a parser:
 * no version goes to VersionZeroParser, version 1 to VersionOneParser, and any other number to
 * VersionTwoParser. VersionTwoParser inherits the page and item walk of VersionOneParser and
 * replaces only how one item is read. Each parser turns page and item elements into SchemaPage and
 * SchemaValueItem objects inside a new PageData.SystemSchema. The loaded XDocument can be written
 * to a backup file before migration and after a failure, and a version 1 file can be rewritten in
 * place through SystemSchemaXmlSerializer. Exceptions raised while loading or parsing come back as
 * an error ImportResult rather than propagating.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Visualization.App.Model.SystemSchema.PageData;
using Visualization.App.Utils;

using log4net;
using Visualization.App.Model.Common.ImportExport;
using ValueType = Visualization.App.Model.SystemSchema.PageData.ValueType;

namespace Visualization.App.Model.SystemSchema.IO
{
    /// <summary>
    /// Holds no state besides the logger. Each call builds its own parser instances, except
    /// VersionZeroParser, which is static.
    /// </summary>
    internal class SystemSchemaXmlDeserializer : ISystemSchemaDeserializer
    {
        private readonly ILog _Logger = Logging.Logger.Default();

        /// <summary>
        /// Returns an ImportResult paired with the schema, and the schema is null whenever the
        /// result is an error. doCreateBackupOnException controls the backup after a failed parse.
        /// doSaveMigratedFile controls both the backup for non-current versions and the in-place
        /// rewrite of version 1 files.
        /// </summary>
        public async Task<(ImportResult, ISystemSchema)> DeserializeSchemaAsync(
            string filePath,
            bool doCreateBackupOnException,
            bool doSaveMigratedFile)
        {
            // A blank path is rejected before any work is scheduled, so it causes no log entry and
            // no file access.
            if (string.IsNullOrWhiteSpace(filePath))
                return (ImportResult.FromError(ImportResultCode.InvalidPath, new ArgumentException("filePath was null or empty.")), null);

            // The synchronous XDocument.Load and all parsing run on a thread-pool thread, and the
            // caller awaits the tuple returned by the inner lambda.
            return await Task.Run(async () =>
                {
                    _Logger.Info($"[DeserializeSchemaAsync] filePath={filePath}");

                    // Declared outside the try so the catch can tell whether the file was loaded.
                    // A null doc means loading itself failed, and there is nothing to back up.
                    XDocument doc = null;
                    try
                    {
                        doc = GetDocument(filePath);
                        // GetVersion throws FormatException for a document without a root, and the
                        // catch below handles it like any other parse error.
                        var version = GetVersion(doc);
                        ISystemSchema parsed;
                        // Unversioned files use the oldest layout. A backup is written when
                        // migration saving is requested, but this branch writes nothing back to
                        // filePath.
                        if (version == null)
                        {
                            _Logger.Warn("Version could not be found in the XML.");
                            if (doSaveMigratedFile)
                            {
                                await CreateBackupAsync(doc, filePath).ConfigureAwait(false);
                            }

                            parsed = VersionZeroParser.Parse(doc);
                        }
                        else
                        {
                            // Any version other than 2 gets a backup before parsing when migration
                            // saving is on. For version 1 this backup must come before the rewrite
                            // below, because that rewrite overwrites filePath. Example: Version=3
                            // logs the warning, is backed up, then falls through to
                            // VersionTwoParser.
                            if (version != 2)
                            {
                                _Logger.Warn($"Found version = { version }, current supported = { 2 }.");
                                if (doSaveMigratedFile)
                                {
                                    await CreateBackupAsync(doc, filePath).ConfigureAwait(false);
                                }
                            }

                            if (version == 1)
                            {
                                _Logger.Warn("Loading schema file using the obsolete format version 1.");
                                parsed = new VersionOneParser().Parse(doc);

                                // Only version 1 files are rewritten, from the pages just parsed.
                                // A failed save is only logged, and the parsed schema is still
                                // returned as a success.
                                if (doSaveMigratedFile)
                                {
                                    var serializer = new SystemSchemaXmlSerializer();
                                    var result = await serializer.SerializeSchemaPagesAsync(parsed.GetPages(), filePath)
                                        .ConfigureAwait(false);

                                    if (result.WasSuccessful)
                                        _Logger.Info($"Saved migrated schema file: " + filePath);
                                    else
                                        _Logger.Warn($"Failed to save migrated schema to file: " + filePath);
                                }
                            }
                            else
                            {
                                // Reached for version 2 and for any other number except 1, such as
                                // 0 or 3, which are all read with the version 2 layout.
                                parsed = new VersionTwoParser().Parse(doc);
                            }
                        }

                        // The same success result is returned whichever parser ran.
                        return (ImportResult.FromSuccessNoDataSource(), parsed);
                    }
                    catch (Exception e)
                    {
                        _Logger.Error("[DeserializeSchemaAsync] Failed to deserialize schema.", e);
                        // The backup is written from the document already in memory, not by
                        // copying the file. A failure while writing it is logged and swallowed, so
                        // the caller still receives the original parse exception in the result.
                        if (doCreateBackupOnException && doc != null)
                        {
                            try
                            {
                                await CreateBackupAsync(doc, filePath)
                                    .ConfigureAwait(false);
                            }
                            catch (Exception backupException)
                            {
                                _Logger.Error("[DeserializeSchemaAsync] Failed to create schema backup.", backupException);
                            }
                        }

                        return (ImportResult.FromException(e), null);
                    }
                }).ConfigureAwait(false);
        }

        /// <summary>
        /// XDocument.Load throws for a missing file or malformed XML. That exception reaches the
        /// catch in DeserializeSchemaAsync while doc is still null.
        /// </summary>
        private static XDocument GetDocument(string filePath)
        {
            return XDocument.Load(filePath);
        }

        /// <summary>
        /// Returns null when the root has no Version value that TryGetInt accepts, which selects
        /// the unversioned parser. A missing root is treated as an error, not as version null.
        /// </summary>
        private static int? GetVersion(XDocument document)
        {
            var root = document.Root
                       ?? throw new FormatException("Root element was empty!");

            return root.TryGetInt("Version", out var v)
                ? v
                : (int?)null;
        }

        /// <summary>
        /// Writes the given document under a name built from the original path plus .backup. A
        /// blank original path skips the backup without any log entry.
        /// </summary>
        private async Task CreateBackupAsync(XDocument document, string originalFilePath)
        {
            if (string.IsNullOrWhiteSpace(originalFilePath))
            {
                return;
            }

            var backupPath = originalFilePath + ".backup";
            // The candidate name is passed through FileUtils.NextAvailableFilename, and the name
            // it returns is the one written.
            backupPath = global::Common.Util.FileUtils.NextAvailableFilename(backupPath);
            _Logger.Info($"Creating schema backup: " + backupPath);
            await SaveDocumentAsync(document, backupPath).ConfigureAwait(false);
        }

        /// <summary>
        /// Async = true is required because this writer is used through WriteToAsync and
        /// FlushAsync, and XmlWriter rejects async calls otherwise. Writing to filePath replaces
        /// any existing file of that name.
        /// </summary>
        private async Task SaveDocumentAsync(XDocument doc, string filePath)
        {
            _Logger.Info($"Saving file: { filePath }");
            var settings = new XmlWriterSettings
            {
                Indent = true, Async = true, CloseOutput = true, Encoding = Encoding.UTF8
            };

            using (var xmlWriter = XmlWriter.Create(filePath, settings))
            {
                await doc.WriteToAsync(xmlWriter, System.Threading.CancellationToken.None).ConfigureAwait(false);
                await xmlWriter.FlushAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Reads the current layout. It shares Parse, the page walk and all field readers with
        /// VersionOneParser and overrides only item construction, taking the fully qualified
        /// caption from its own element instead of building it from Component.
        /// </summary>
        private class VersionTwoParser : VersionOneParser
        {
            /// <summary>
            /// Builds the item with the same fields and the same update order as the version 1
            /// reader. Missing optional fields fall back as in the shared helpers, while a missing
            /// ValueId, ConnectionId or FormatSettings throws and aborts the whole load.
            /// </summary>
            protected override ISchemaValueItem GetSchemaValueItem(XElement itemElement)
            {
                var caption = GetItemCaption(itemElement);
                var originalCaption = GetOriginalCaption(itemElement);
                var originalFqCaption = GetOriginalFullQualifiedCaption(itemElement);
                var valueType = GetValueType(itemElement);
                var connectionId = GetConnectionId(itemElement);
                var valueId = GetValueId(itemElement);
                var (x, y) = GetPosition(itemElement);
                var renderOnlyValue = GetRenderOnlyValue(itemElement);
                var pageLink = GetPageLink(itemElement);

                var formatSettings = GetFormatSettings(itemElement);

                var schemaValueItem = new SchemaValueItem(valueId, connectionId, originalCaption,
                                                          originalFqCaption,
                                                          formatSettings,
                                                          valueType);
                schemaValueItem.UpdatePosition(x, y);
                schemaValueItem.UpdateCaption(caption);
                schemaValueItem.UpdateFontSize(GetFontSize(itemElement));
                schemaValueItem.UpdateDoRenderValueOnly(renderOnlyValue);
                schemaValueItem.LinkPage(pageLink);
                return schemaValueItem;
            }

            /// <summary>
            /// A missing element only logs a warning, and the caption becomes an empty string
            /// rather than null.
            /// </summary>
            private static string GetOriginalFullQualifiedCaption(XElement itemElement)
            {
                if (!itemElement.TryGetString("OriginalFullQualifiedCaption", out var fullyQualifiedCaption))
                {
                    Logging.Logger.Default()
                           .Warn("Schema item original full qualified caption not found while parsing.");
                }

                return fullyQualifiedCaption ?? String.Empty;
            }
        }
        
        /// <summary>
        /// Reads version 1 files and is the base for version 2. Parse is the entry point, and
        /// GetPage calls the virtual GetSchemaValueItem for each item, so a subclass can change
        /// item reading without repeating the page handling.
        /// </summary>
        private class VersionOneParser
        {
            /// <summary>
            /// document.Root is not null-checked here because DeserializeSchemaAsync calls
            /// GetVersion first, which throws on a missing root. A schema with zero pages is still
            /// returned, with only a warning.
            /// </summary>
            internal ISystemSchema Parse(XDocument document)
            {
                var systemSchema = new PageData.SystemSchema();
                var root = document.Root;

                // GetPages is lazy, so its missing-Pages FormatException is raised here when the
                // loop starts. Pages are added one at a time as each is parsed, and any throw
                // abandons the partly filled schema.
                foreach (var page in GetPages(root))
                {
                    systemSchema.AddPage(page);
                }

                if (systemSchema.GetPages().Count == 0)
                {
                    Logging.Logger.Default().Warn("Parsed schema without any pages.");
                }

                return systemSchema;
            }

            /// <summary>
            /// Only SchemaPage children of Pages are read, in document order, and other children
            /// are ignored. The counter counts only those pages and supplies the default name; for
            /// example, the third SchemaPage without a Name becomes Schema 3.
            /// </summary>
            private IEnumerable<ISchemaPage> GetPages(XElement root)
            {
                var pagesElement = root.Element("Pages");

                if (pagesElement is null)
                {
                    throw new FormatException("No Pages element found!");
                }

                var counter = 1;
                foreach (var pageElement in pagesElement.Elements("SchemaPage"))
                {
                    yield return GetPage(pageElement, counter++);
                }
            }

            /// <summary>
            /// A page without a non-blank Id gets a fresh GUID, so such a page has a different id
            /// on every load.
            /// </summary>
            private ISchemaPage GetPage(XElement pageElement, int counter)
            {
                var id = System.Guid.NewGuid().ToString();

                if (pageElement.TryGetString("Id", out var rawId)
                    && !String.IsNullOrWhiteSpace(rawId))
                {
                    id = rawId;
                }

                var name = "Schema " + counter.ToString();
                if (pageElement.TryGetString("Name", out var rawName)
                    && !String.IsNullOrWhiteSpace(rawName))
                {
                    name = rawName;
                }

                var schemaPage = new SchemaPage(id, name);

                // A page without an Items element becomes an empty page rather than an error.
                var itemsElement = pageElement.Element("Items");
                if (itemsElement is not null)
                {
                    foreach (var itemElement in itemsElement.Elements("SchemaItem"))
                    {
                        var item = GetSchemaValueItem(itemElement);
                        if (item is not null)
                        {
                            schemaPage.AddItem(item);
                        }
                    }
                }

                // The background is replaced only when a Background element exists.
                // GetSchemaPageBackground can still return null when that element has no Type, and
                // that null is passed on.
                var backgroundElement = pageElement.Element("Background");
                if (backgroundElement is not null)
                {
                    var background = GetSchemaPageBackground(backgroundElement);
                    schemaPage.ReplaceBackground(background);
                }

                return schemaPage;
            }

            /// <summary>
            /// Virtual so VersionTwoParser can replace it. The order of the reads decides which
            /// FormatException surfaces first. Construction takes the identity, captions, formats
            /// and type; position, caption, font size, the value-only flag and the page link are
            /// applied afterwards.
            /// </summary>
            protected virtual ISchemaValueItem GetSchemaValueItem(XElement itemElement)
            {
                var caption = GetItemCaption(itemElement);
                var originalCaption = GetOriginalCaption(itemElement);
                var component = GetComponent(itemElement);

                // If there is component name defined, we need to add that in front of the caption.
                var fullyQualifiedCaption = originalCaption;

                // Example: Component Pump and OriginalCaption Flow give Pump: Flow. A blank or
                // missing Component leaves just Flow. Component Pump with no OriginalCaption gives
                // Pump: followed by a trailing space.
                if (!String.IsNullOrWhiteSpace(component))
                {
                    fullyQualifiedCaption = component + ": " + fullyQualifiedCaption;
                }

                var valueType = GetValueType(itemElement);
                var connectionId = GetConnectionId(itemElement);
                var valueId = GetValueId(itemElement);
                var (x, y) = GetPosition(itemElement);
                var fontSize = GetFontSize(itemElement);
                var renderOnlyValue = GetRenderOnlyValue(itemElement);
                var pageLink = GetPageLink(itemElement);
                var formatSettings = GetFormatSettings(itemElement);

                var schemaValueItem = new SchemaValueItem(valueId, connectionId, originalCaption,
                                                          fullyQualifiedCaption,
                                                          formatSettings,
                                                          valueType);
                schemaValueItem.UpdatePosition(x, y);
                schemaValueItem.UpdateCaption(caption);
                schemaValueItem.UpdateFontSize(fontSize);
                schemaValueItem.UpdateDoRenderValueOnly(renderOnlyValue);
                schemaValueItem.LinkPage(pageLink);
                return schemaValueItem;
            }

            /// <summary>
            /// Every item must carry at least one format setting, so a missing FormatSettings
            /// element, or one with no FormatSetting children, throws. The capacity of 3 is only an
            /// initial size, and any number of settings is kept.
            /// </summary>
            protected static IReadOnlyList<SchemaItemFormatSettings> GetFormatSettings(XElement itemElement)
            {
                var formatSettingsElement = itemElement.Element("FormatSettings");
                if (formatSettingsElement is null)
                {
                    throw new FormatException("Schema value item did not have a FormatSetting element!");
                }

                var list = new List<SchemaItemFormatSettings>(3);

                foreach (var formatSettingElement in formatSettingsElement.Elements("FormatSetting"))
                {
                    FormatSettingsKind kind;
                    // Matching is exact and case-sensitive. Any other text, such as above or
                    // Threshold, maps to Default.
                    switch (formatSettingElement.Element("FormatSettingsKind").Value)
                    {
                        case "Above":
                            kind = FormatSettingsKind.AboveThreshold;
                            break;
                        case "Below":
                            kind = FormatSettingsKind.BelowThreshold;
                            break;
                        case "Equals":
                            kind = FormatSettingsKind.Equals;
                            break;
                        default:
                            kind = FormatSettingsKind.Default;
                            break;
                    }

                    // The return values of these TryGet calls are not checked, so a missing
                    // Enabled, Flashing or Threshold leaves whatever value the helper puts in the
                    // out variable.
                    formatSettingElement.TryGetBool("Enabled", out var enabled);
                    formatSettingElement.TryGetBool("Flashing", out var flashing);
                    formatSettingElement.TryGetString("Color", out var colorString);
                    // A missing or blank Color falls back to the shared default font color.
                    if (string.IsNullOrWhiteSpace(colorString))
                    {
                        colorString = SchemaItemFormatSettings.DEFAULT_FONT_COLOR_HEX;
                    }
                    formatSettingElement.TryGetDouble("Threshold", out var threshold);

                    list.Add(new SchemaItemFormatSettings(kind, enabled, colorString, flashing, threshold));
                }

                if (list.Count == 0)
                {
                    throw new FormatException("No value format settings found!");
                }

                return list;
            }

            /// <summary>
            /// Type strings are compared exactly, and the stored text Bool maps to
            /// ValueType.Boolean. A missing or unrecognized Type yields Unknown with a warning
            /// instead of failing the load.
            /// </summary>
            protected static ValueType GetValueType(XElement itemElement)
            {
                itemElement.TryGetString("Type", out var typeString);

                var valueType = typeString switch
                {
                    "Integer" => ValueType.Integer,
                    "Float" => ValueType.Float,
                    "Bool" => ValueType.Boolean,
                    "Digital" => ValueType.Digital,
                    _ => ValueType.Unknown
                };

                if (valueType == ValueType.Unknown)
                {
                    Logging.Logger.Default().Warn($"Found schema item with unknown value type. Raw value={typeString}");
                }

                return valueType;
            }

            /// <summary>
            /// Missing captions only log a warning and become empty strings, so these caption reads
            /// never stop a load.
            /// </summary>
            protected static string GetItemCaption(XElement itemElement)
            {
                if (!itemElement.TryGetString("Caption", out var itemCaption))
                {
                    Logging.Logger.Default().Warn("Schema item caption not found while parsing.");
                }

                return itemCaption ?? String.Empty;
            }

            protected static string GetOriginalCaption(XElement itemElement)
            {
                if (!itemElement.TryGetString("OriginalCaption", out var itemCaption))
                {
                    Logging.Logger.Default().Warn("Schema item original caption not found while parsing.");
                }

                return itemCaption ?? String.Empty;
            }
            
            /// <summary>
            /// Used only to build the version 1 fully qualified caption. A missing Component logs a
            /// warning for every such item.
            /// </summary>
            private static string GetComponent(XElement itemElement)
            {
                if (!itemElement.TryGetString("Component", out var itemCaption))
                {
                    Logging.Logger.Default().Warn("Schema item component caption not found while parsing.");
                }

                return itemCaption ?? String.Empty;
            }

            /// <summary>
            /// ValueId is mandatory. An absent value and a blank one both throw, with separate
            /// messages, and either one aborts the whole schema load.
            /// </summary>
            protected static string GetValueId(XElement itemElement)
            {
                if (!itemElement.TryGetString("ValueId", out var valueId))
                {
                    throw new FormatException("Schema item ID element not found or it's value was empty!");
                }

                if (String.IsNullOrWhiteSpace(valueId))
                {
                    throw new FormatException("Schema item value ID was empty!");
                }

                return valueId;
            }

            /// <summary>
            /// The result stays false unless RenderOnlyValue is present and TryGetBool accepts it.
            /// </summary>
            protected static bool GetRenderOnlyValue(XElement itemElement)
            {
                var renderOnlyValue = false;

                if (itemElement.TryGetBool("RenderOnlyValue", out var renderOnlyValueString))
                {
                    renderOnlyValue = renderOnlyValueString;
                }

                return renderOnlyValue;
            }

            /// <summary>
            /// A missing, empty or whitespace PageLink is normalized to null, which leaves the item
            /// linked to no page.
            /// </summary>
            protected static string GetPageLink(XElement itemElement)
            {
                string value = null;
                if (itemElement.TryGetString("PageLink", out var rawValue))
                {
                    value = rawValue;
                }

                return string.IsNullOrWhiteSpace(value) ? null : value;
            }

            /// <summary>
            /// A missing Position element places the item at (0, 0). X and Y are read as attributes
            /// of that element.
            /// </summary>
            protected static (double, double) GetPosition(XElement itemElement)
            {
                var position = itemElement.Element("Position");
                if (position is null)
                {
                    return (0,0);
                }

                position.TryGetDoubleAttr("X", out var x);
                position.TryGetDoubleAttr("Y", out var y);

                return (x, y);
            }

            /// <summary>
            /// All five attributes are required, and the first missing one throws and aborts the
            /// load. BoilerId is read as a long and the four version parts as ints, and they are
            /// combined into a Version(major, minor, build, revision) inside the key.
            /// </summary>
            protected static Communication.Common.Caching.ConnectionCacheKey GetConnectionId(XElement itemElement)
            {
                var connectionCacheKeyElement = itemElement.Element("ConnectionId");
                if (connectionCacheKeyElement is null)
                {
                    throw new FormatException("Connection identifier not found!");
                }

                if (!connectionCacheKeyElement.TryGetLongAttr("BoilerId",
                                                               out var boilerId))
                {
                    throw new FormatException("Invalid connection identifier in schema item. Boiler ID not found.");
                }

                if (!connectionCacheKeyElement.TryGetIntAttr("Major",
                                                              out var major))
                {
                    throw new FormatException("Invalid connection identifier in schema item. SW major not found.");
                }

                if (!connectionCacheKeyElement.TryGetIntAttr("Minor",
                                                              out var minor))
                {
                    throw new FormatException("Invalid connection identifier in schema item. SW minor not found.");
                }

                if (!connectionCacheKeyElement.TryGetIntAttr("Build",
                                                              out var build))
                {
                    throw new FormatException("Invalid connection identifier in schema item. SW build not found.");
                }

                if (!connectionCacheKeyElement.TryGetIntAttr("Revision",
                                                              out var revision))
                {
                    throw new FormatException("Invalid connection identifier in schema item. SW revision not found.");
                }

                return new Communication.Common.Caching.ConnectionCacheKey(
                    new Communication.Common.Data.Version(major, minor, build, revision),
                    boilerId);
            }

            /// <summary>
            /// A missing value or unrecognized text, including a different casing, gives
            /// FontSize.Default.
            /// </summary>
            protected static FontSize GetFontSize(XElement itemElement)
            {
                var retVal = FontSize.Default;
                if (itemElement.TryGetString("FontSize", out var fontSizeString))
                {
                    retVal = fontSizeString switch
                    {
                        "Default" => FontSize.Default,
                        "Small" => FontSize.Small,
                        "ExtraSmall" => FontSize.ExtraSmall,
                        "Large" => FontSize.Large,
                        "ExtraLarge" => FontSize.ExtraLarge,
                        _ => FontSize.Default
                    };
                }

                return retVal;
            }

            /// <summary>
            /// Type decides the image type. Without it, an error is logged and the page loads with
            /// no background, while an unsupported value such as TIFF throws.
            /// </summary>
            private static ISchemaBackground GetSchemaPageBackground(XElement backgroundElement)
            {
                ISchemaBackground.BackgroundImageType imageType;
                if (backgroundElement.TryGetString("Type", out var typeString))
                {
                    imageType = typeString switch
                    {
                        "BMP" => ISchemaBackground.BackgroundImageType.Bitmap,
                        "GIF" => ISchemaBackground.BackgroundImageType.Gif,
                        "JPEG" => ISchemaBackground.BackgroundImageType.Jpeg,
                        "PNG" => ISchemaBackground.BackgroundImageType.Png,
                        "SVG" => ISchemaBackground.BackgroundImageType.Svg,
                        _ => throw new FormatException("Image type " + typeString + " is not supported!")
                    };
                }
                else
                {
                    Logging.Logger.Default()
                           .Error("Background element unexpectedly not found. Loading schema without background.");
                    return null;
                }

                // Width and Height must be present, but zero or negative values are replaced by
                // 500 below; for example, Width 0 and Height 300 become 500 by 300.
                if (!backgroundElement.TryGetDouble("Width", out var imageWidth))
                {
                    throw new FormatException("Invalid background element. Width not found!");
                }

                if (!backgroundElement.TryGetDouble("Height", out var imageHeight))
                {
                    throw new FormatException("Invalid background element. Height not found!");
                }

                // Position X and Y are read as attributes and become 0 when the read fails.
                var positionElement = backgroundElement.Element("Position");
                if (!positionElement.TryGetDoubleAttr("X", out var x))
                {
                    x = 0;
                }

                if (!positionElement.TryGetDoubleAttr("Y", out var y))
                {
                    y = 0;
                }

                if (!backgroundElement.TryGetString("Image", out var imageBase64String))
                {
                    throw new FormatException("Invalid background element. No image data found!");
                }

                // Convert.FromBase64String throws FormatException for text that is not valid
                // Base64, which aborts the load.
                var imageBytes = System.Convert.FromBase64String(imageBase64String);

                if (imageWidth <= 0)
                {
                    imageWidth = 500;
                }

                if (imageHeight <= 0)
                {
                    imageHeight = 500;
                }

                return new SchemaBackground(imageType, imageWidth, imageHeight, imageBytes, x, y);
            }
        }

        /// <summary>
        /// Reads unversioned files. It keeps no page ids or names from the file and reads a
        /// different layout: ValuePresentationOptions, a ConnectionCacheKey element, and background
        /// values stored directly on the page element.
        /// </summary>
        private static class VersionZeroParser
        {
            /// <summary>
            /// Static and independent of the other parsers. As in version 1, a schema without pages
            /// only logs a warning.
            /// </summary>
            internal static ISystemSchema Parse(XDocument document)
            {
                Logging.Logger.Default().Warn("Parsing schema with version 0 parser.");

                var systemSchema = new PageData.SystemSchema();
                foreach (var page in GetPages(document.Root))
                {
                    systemSchema.AddPage(page);
                }

                if (systemSchema.GetPages().Count == 0)
                {
                    Logging.Logger.Default().Warn("Parsed schema without any pages.");
                }

                return systemSchema;
            }

            /// <summary>
            /// A root named SchemaPage is itself a single page, named Schema 1. Otherwise, Pages
            /// directly under the root is preferred, and Pages inside PagesCollection is used only
            /// when the root has no Pages of its own.
            /// </summary>
            private static IEnumerable<ISchemaPage> GetPages(XElement root)
            {
                if (root.Name == "SchemaPage")
                {
                    yield return GetPage(root, 1);
                }
                else
                {
                    var pagesCollection = root.Element("PagesCollection");
                    var pagesElement = root.Element("Pages");

                    if (pagesElement is null && pagesCollection != null)
                    {
                        pagesElement = pagesCollection.Element("Pages");
                    }

                    if (pagesElement is null)
                    {
                        throw new FormatException("No Pages element found!");
                    }

                    var counter = 1;
                    foreach (var pageElement in pagesElement.Elements("SchemaPage"))
                    {
                        yield return GetPage(pageElement, counter++);
                    }
                }

            }

            /// <summary>
            /// Every page gets a new GUID and a Schema n name whatever the file contains; for
            /// example, the second page is Schema 2. ReplaceBackground is always called, with null
            /// when the page has no BackgroundBitmap.
            /// </summary>
            private static ISchemaPage GetPage(XElement pageElement, int counter)
            {
                var id = System.Guid.NewGuid().ToString();
                var name = "Schema " + counter.ToString();

                var schemaPage = new SchemaPage(id, name);

                var itemsElement = pageElement.Element("Items");
                if (itemsElement is not null)
                {
                    foreach (var itemElement in itemsElement.Elements("SchemaItem"))
                    {
                        var item = GetSchemaValueItem(itemElement);
                        if (item is not null)
                        {
                            schemaPage.AddItem(item);
                        }
                    }
                }

                var background = GetSchemaPageBackground(pageElement);

                schemaPage.ReplaceBackground(background);

                return schemaPage;
            }

            /// <summary>
            /// This layout carries no value type, component, font size, value-only flag or page
            /// link. The item is therefore always Float, with an empty fully qualified caption and
            /// the default font size.
            /// </summary>
            private static ISchemaValueItem GetSchemaValueItem(XElement itemElement)
            {
                var caption = GetItemCaption(itemElement);
                var originalCaption = GetOriginalCaption(itemElement);
                var connectionId = GetConnectionId(itemElement);
                var valueId = GetValueId(itemElement);
                var (x, y) = GetPosition(itemElement);
                var formatSettings = GetFormatSettings(itemElement);

                var schemaValueItem = new SchemaValueItem(valueId, connectionId, originalCaption,
                                                          "",
                                                          formatSettings,
                                                          ValueType.Float);
                schemaValueItem.UpdatePosition(x, y);
                schemaValueItem.UpdateCaption(caption);
                schemaValueItem.UpdateFontSize(FontSize.Default);
                return schemaValueItem;
            }

            /// <summary>
            /// Settings come from ValuePresentationOption children, and each needs an integer
            /// PresentationOptionKind. The value 2 maps to AboveThreshold, 3 to BelowThreshold, and
            /// any other number to Default.
            /// </summary>
            private static IReadOnlyList<SchemaItemFormatSettings> GetFormatSettings(XElement itemElement)
            {
                var formatSettingsElement = itemElement.Element("ValuePresentationOptions");
                if (formatSettingsElement is null)
                {
                    throw new FormatException("Schema value item did not have a ValuePresentationOptions element!");
                }

                var list = new List<SchemaItemFormatSettings>(3);

                foreach (var formatSettingElement in formatSettingsElement.Elements("ValuePresentationOption"))
                {
                    if (!formatSettingElement.TryGetInt("PresentationOptionKind", out var kindInt))
                    {
                        throw new FormatException("Schema value item PresentationOptionKind unknown.");
                    }

                    FormatSettingsKind kind;
                    switch (kindInt)
                    {
                        case 2:
                            kind = FormatSettingsKind.AboveThreshold;
                            break;
                        case 3:
                            kind = FormatSettingsKind.BelowThreshold;
                            break;
                        default:
                            kind = FormatSettingsKind.Default;
                            break;
                    }

                    // Flashing is true only when the Blink attribute reads as exactly 1.
                    formatSettingElement.TryGetIntAttr("Blink", out var blinkInt);
                    var blink = blinkInt == 1;
                    formatSettingElement.TryGetString("FontColor", out var colorString);
                    if (string.IsNullOrWhiteSpace(colorString))
                    {
                        colorString = SchemaItemFormatSettings.DEFAULT_FONT_COLOR_HEX;
                    }

                    // This layout has no threshold and no enabled flag, so every setting read here
                    // is enabled, with threshold 0.
                    var threshold = 0.0;

                    list.Add(new SchemaItemFormatSettings(kind, true, colorString, blink, threshold));
                }

                if (list.Count == 0)
                {
                    throw new FormatException("No value format settings found!");
                }

                // A single setting is padded with disabled AboveThreshold and BelowThreshold
                // entries in the default color, giving three in total. Two or more settings are
                // kept as read.
                if (list.Count == 1)
                {
                    Logging.Logger.Default().Warn("Did not find any conditional format settings. Adding below and above threshold setting. Actual type of the correct settings cannot be inferred.");
                    list.Add(new SchemaItemFormatSettings(FormatSettingsKind.AboveThreshold, false, SchemaItemFormatSettings.DEFAULT_FONT_COLOR_HEX, false, 0.0));
                    list.Add(new SchemaItemFormatSettings(FormatSettingsKind.BelowThreshold, false, SchemaItemFormatSettings.DEFAULT_FONT_COLOR_HEX, false, 0.0));
                }

                return list;
            }

            private static string GetItemCaption(XElement itemElement)
            {
                if (!itemElement.TryGetString("Caption", out var itemCaption))
                {
                    Logging.Logger.Default().Warn("Schema item caption not found while parsing.");
                }

                return itemCaption ?? String.Empty;
            }

            /// <summary>
            /// Reads Caption, the same element as GetItemCaption, so both captions of a version 0
            /// item start out equal.
            /// </summary>
            private static string GetOriginalCaption(XElement itemElement)
            {
                if (!itemElement.TryGetString("Caption", out var itemCaption))
                {
                    Logging.Logger.Default().Warn("Schema item caption not found while parsing.");
                }

                return itemCaption ?? String.Empty;
            }

            /// <summary>
            /// The Id attribute of the ValueDescriptor child is used as the value id.
            /// </summary>
            private static string GetValueId(XElement itemElement)
            {
                if (!itemElement.Element("ValueDescriptor").TryGetStringAttr("Id", out var valueId))
                {
                    throw new FormatException("Schema item ID element not found or it's value was empty!");
                }

                return valueId;
            }

            private static (double, double) GetPosition(XElement itemElement)
            {
                var position = itemElement.Element("Position");
                if (position is null)
                {
                    return (0,0);
                }

                position.TryGetDoubleAttr("X", out var x);
                position.TryGetDoubleAttr("Y", out var y);

                return (x, y);
            }

            /// <summary>
            /// Builds the same key as the version 1 reader from different attribute names: Number
            /// is the boiler id, and SVMa, SVMi, SVB and SVR are major, minor, build and revision.
            /// Each one is required.
            /// </summary>
            private static Communication.Common.Caching.ConnectionCacheKey GetConnectionId(XElement itemElement)
            {
                var connectionCacheKeyElement = itemElement.Element("ConnectionCacheKey");
                if (connectionCacheKeyElement is null)
                {
                    throw new FormatException("Connection identifier not found!");
                }

                if (!connectionCacheKeyElement.TryGetLongAttr("Number",
                                                               out var boilerId))
                {
                    throw new FormatException("Invalid connection identifier in schema item. Boiler ID not found.");
                }

                if (!connectionCacheKeyElement.TryGetIntAttr("SVMa",
                                                              out var major))
                {
                    throw new FormatException("Invalid connection identifier in schema item. SW major not found.");
                }

                if (!connectionCacheKeyElement.TryGetIntAttr("SVMi",
                                                              out var minor))
                {
                    throw new FormatException("Invalid connection identifier in schema item. SW minor not found.");
                }

                if (!connectionCacheKeyElement.TryGetIntAttr("SVB",
                                                              out var build))
                {
                    throw new FormatException("Invalid connection identifier in schema item. SW build not found.");
                }

                if (!connectionCacheKeyElement.TryGetIntAttr("SVR",
                                                              out var revision))
                {
                    throw new FormatException("Invalid connection identifier in schema item. SW revision not found.");
                }

                return new Communication.Common.Caching.ConnectionCacheKey(
                    new Communication.Common.Data.Version(major, minor, build, revision),
                    boilerId);
            }

            /// <summary>
            /// Background values are read from the page element itself. Without BackgroundBitmap
            /// the page has no background, and missing position values become 0.
            /// </summary>
            private static ISchemaBackground GetSchemaPageBackground(XElement itemElement)
            {
                var imageType = ISchemaBackground.BackgroundImageType.Jpeg;
                if (!itemElement.TryGetDouble("BackgroundXPosition", out var backgroundX))
                {
                    backgroundX = 0;
                }

                if (!itemElement.TryGetDouble("BackgroundYPosition", out var backgroundY))
                {
                    backgroundY = 0;
                }

                if (!itemElement.TryGetString("BackgroundBitmap", out var backgroundBase64String))
                {
                    return null;
                }

                var backgroundBytes = System.Convert.FromBase64String(backgroundBase64String);

                double imageWidth;
                double imageHeight;
                System.Drawing.Imaging.ImageFormat rawFormat;

                // The image is decoded only to measure it and detect its format. Size and format
                // are copied out before the image and stream are disposed. Image.FromStream throws
                // for bytes it cannot decode, which aborts the load.
                using (var stream = new MemoryStream(backgroundBytes))
                {
                    using (var image = System.Drawing.Image.FromStream(stream))
                    {
                        imageWidth = image.Width;
                        imageHeight = image.Height;
                        rawFormat = image.RawFormat;
                    }
                }

                // Only JPEG, BMP, PNG and GIF are recognized; any other format keeps the initial
                // Jpeg type.
                if (rawFormat.Equals(System.Drawing.Imaging.ImageFormat.Jpeg))
                {
                    imageType = ISchemaBackground.BackgroundImageType.Jpeg;
                }
                else if (rawFormat.Equals(System.Drawing.Imaging.ImageFormat.Bmp))
                {
                    imageType = ISchemaBackground.BackgroundImageType.Bitmap;
                }
                else if (rawFormat.Equals(System.Drawing.Imaging.ImageFormat.Png))
                {
                    imageType = ISchemaBackground.BackgroundImageType.Png;
                }
                else if (rawFormat.Equals(System.Drawing.Imaging.ImageFormat.Gif))
                {
                    imageType = ISchemaBackground.BackgroundImageType.Gif;
                }

                // A scale above 0.00001 multiplies the pixel size; for example, 800 by 600 at 0.5
                // becomes 400 by 300. A smaller, zero or negative scale is ignored, and the pixel
                // size is kept.
                if (itemElement.TryGetDouble("BackgroundScale", out var scale))
                {
                    if (scale > 0.00001)
                    {
                        imageWidth = imageWidth * scale;
                        imageHeight = imageHeight * scale;
                    }
                }

                // Non-positive sizes fall back to 500, as in the version 1 reader.
                if (imageWidth <= 0)
                {
                    imageWidth = 500;
                }

                if (imageHeight <= 0)
                {
                    imageHeight = 500;
                }

                return new SchemaBackground(imageType, imageWidth, imageHeight, backgroundBytes,
                                            backgroundX, backgroundY);
            }
        }
    }
}
