/*
 * Turns schema pages into one XML document and writes it to disk on a worker thread. The root
 * holds the format version and a pages element. Each page becomes an element with id, name and
 * items, plus a background element when one is set. Each item carries its captions, value type,
 * connection identifier, value id, position, font size, and an optional page link and format
 * settings. The finished document replaces the target through a temporary file, and any failure is
 * logged and returned as an ExportResult instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using log4net;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.SystemSchema.PageData;
using static Visualization.App.Model.SystemSchema.IO.SchemaXmlDefinitions;
using ValueType = Visualization.App.Model.SystemSchema.PageData.ValueType;

namespace Visualization.App.Model.SystemSchema.IO
{
    /// <summary>
    /// Writes schema pages in the current format (<see cref="SchemaXmlDefinitions.SCHEMA_XML_VERSION"/>),
    /// as <see cref="SystemSchemaXmlDeserializer"/> reads it.
    /// </summary>
    internal class SystemSchemaXmlSerializer : ISystemSchemaSerializer
    {
        private readonly ILog _Logger = Logging.Logger.Default();

        public Task<ExportResult> SerializeSchemaPageAsync(ISchemaPage page, string targetFilePath)
        {
            // A single page is written as a one-element list, so the file has the same layout as a
            // multi-page export.
            return SerializeSchemaPagesAsync(new[] { page }, targetFilePath);
        }

        public Task<ExportResult> SerializeSchemaPagesAsync(IReadOnlyList<ISchemaPage> pages, string targetFilePath)
        {
            // Task.Run moves building and writing off the caller's thread. The try covers the
            // whole body, so even a null page list ends as a failed ExportResult rather than a
            // faulted task.
            return Task.Run(() =>
            {
                try
                {
                    // The declaration asks for UTF-8 encoding and leaves out the standalone
                    // attribute by passing null.
                    var document = new XDocument(new XDeclaration("1.0", "utf-8", null),
                        new XElement(ROOT_ELEMENT_NAME,
                            new XElement(VERSION_ELEMENT_NAME, SCHEMA_XML_VERSION),
                            new XElement(PAGES_ELEMENT_NAME, pages.Select(ToXElement))));

                    // Written to a temporary file first, so a failed write keeps the old file.
                    var tempFilePath = targetFilePath + ".tmp";
                    document.Save(tempFilePath);
                    // The overwrite flag lets the move replace an existing target file.
                    File.Move(tempFilePath, targetFilePath, true);
                    return ExportResult.FromSuccess();
                }
                catch (Exception e)
                {
                    _Logger.Error("Failed to write the schema file.", e);
                    return ExportResult.FromException(e);
                }
            });
        }

        private static XElement ToXElement(ISchemaPage page)
        {
            var element = new XElement(PageXmlConstants.ELEMENT_NAME,
                new XElement(PageXmlConstants.ID_ELEMENT_NAME, page.PageId),
                new XElement(PageXmlConstants.NAME_ELEMENT_NAME, page.PageName),
                new XElement(PageXmlConstants.ITEMS_ELEMENT_NAME, page.ValueItems.Select(ToXElement)));
            // A page without a background gets no background element at all, rather than an empty
            // one.
            if (page.Background != null)
            {
                element.Add(ToXElement(page.Background));
            }

            return element;
        }

        private static XElement ToXElement(ISchemaValueItem item)
        {
            var key = item.ConnectionIdentifier;
            // A missing software version is written as ZeroVersion, so all four version attributes
            // are always present.
            var version = key.BoilerSoftwareVersion ?? Communication.Common.Data.Version.ZeroVersion;
            var element = new XElement(SchemaItemXmlConstants.ELEMENT_NAME,
                new XElement(SchemaItemXmlConstants.CAPTION_ELEMENT_NAME, item.Caption),
                new XElement(SchemaItemXmlConstants.ORIGINAL_CAPTION_ELEMENT_NAME, item.OriginalCaption),
                new XElement(SchemaItemXmlConstants.ORIGINAL_FULL_QUALIFIED_CAPTION_ELEMENT_NAME, item.OriginalFullQualifiedCaption),
                new XElement(SchemaItemXmlConstants.VALUE_TYPE_ELEMENT_NAME, ToString(item.ValueType)),
                new XElement(ConnectionIdentifierXmlConstants.ELEMENT_NAME,
                    new XAttribute(ConnectionIdentifierXmlConstants.BOILER_ID_ATTRIBUTE_NAME, key.BoilerNumber),
                    new XAttribute(ConnectionIdentifierXmlConstants.BOILER_VERSION_MAJOR_ATTRIBUTE_NAME, version.Major),
                    new XAttribute(ConnectionIdentifierXmlConstants.BOILER_VERSION_MINOR_ATTRIBUTE_NAME, version.Minor),
                    new XAttribute(ConnectionIdentifierXmlConstants.BOILER_VERSION_BUILD_ATTRIBUTE_NAME, version.Build),
                    new XAttribute(ConnectionIdentifierXmlConstants.BOILER_VERSION_REVISION_ATTRIBUTE_NAME, version.Revision)),
                new XElement(SchemaItemXmlConstants.VALUE_ID_ELEMENT_NAME, item.ValueId),
                ToPosition(item.PositionX, item.PositionY),
                new XElement(FontSizeXmlConstants.ELEMENT_NAME, item.FontSize.ToString()),
                new XElement(SchemaItemXmlConstants.DO_RENDER_VALUE_ONLY_ELEMENT_NAME, item.DoRenderValueOnly));
            // A link that is null, empty or whitespace only is left out, rather than written as an
            // empty element.
            if (!string.IsNullOrWhiteSpace(item.PageLinkIdentifier))
            {
                element.Add(new XElement(SchemaItemXmlConstants.PAGE_LINK_ELEMENT_NAME, item.PageLinkIdentifier));
            }

            // Null and empty format settings both leave the element out, so the file does not tell
            // them apart.
            if (item.FormatSettings != null && item.FormatSettings.Count != 0)
            {
                element.Add(new XElement(SchemaItemXmlConstants.FORMAT_SETTINGS_ELEMENT_NAME, item.FormatSettings.Select(ToXElement)));
            }

            return element;
        }

        private static XElement ToXElement(SchemaItemFormatSettings settings)
        {
            // Any kind other than the three listed is written as the default value.
            var kind = settings.FormatSettingsKind switch
            {
                FormatSettingsKind.BelowThreshold => FormatSettingsXmlConstants.KIND_BELOW_VALUE,
                FormatSettingsKind.AboveThreshold => FormatSettingsXmlConstants.KIND_ABOVE_VALUE,
                FormatSettingsKind.Equals => FormatSettingsXmlConstants.KIND_EQUALS_VALUE,
                _ => FormatSettingsXmlConstants.KIND_DEFAULT_VALUE
            };
            // The threshold is written with the invariant culture, so 2.5 becomes "2.5" on every
            // machine, never "2,5" under a culture that uses a decimal comma.
            return new XElement(FormatSettingsXmlConstants.ELEMENT_NAME,
                new XElement(FormatSettingsXmlConstants.THRESHOLD_KIND_ELEMENT_NAME, kind),
                new XElement(FormatSettingsXmlConstants.IS_ENABLED_ELEMENT_NAME, settings.IsEnabled),
                new XElement(FormatSettingsXmlConstants.IS_FLASHING_ENABLED_ELEMENT_NAME, settings.IsFlashingEnabled),
                new XElement(FormatSettingsXmlConstants.COLOR_ELEMENT_NAME, settings.ColorHex),
                new XElement(FormatSettingsXmlConstants.THRESHOLD, settings.Threshold.ToString(CultureInfo.InvariantCulture)));
        }

        private static XElement ToXElement(ISchemaBackground background)
        {
            // Any image type other than the four raster types listed is written as the SVG value.
            var type = background.ImageType switch
            {
                ISchemaBackground.BackgroundImageType.Bitmap => BackgroundXmlConstants.IMAGE_TYPE_BITMAP_VALUE,
                ISchemaBackground.BackgroundImageType.Gif => BackgroundXmlConstants.IMAGE_TYPE_GIF_VALUE,
                ISchemaBackground.BackgroundImageType.Jpeg => BackgroundXmlConstants.IMAGE_TYPE_JPEG_VALUE,
                ISchemaBackground.BackgroundImageType.Png => BackgroundXmlConstants.IMAGE_TYPE_PNG_VALUE,
                _ => BackgroundXmlConstants.IMAGE_TYPE_SVG_VALUE
            };
            // Null image data is encoded as an empty Base64 string, so the image element always
            // exists.
            return new XElement(BackgroundXmlConstants.ELEMENT_NAME,
                new XElement(BackgroundXmlConstants.IMAGE_TYPE_ELEMENT_NAME, type),
                new XElement(BackgroundXmlConstants.IMAGE_WIDTH_ELEMENT_NAME, background.Width.ToString(CultureInfo.InvariantCulture)),
                new XElement(BackgroundXmlConstants.IMAGE_HEIGHT_ELEMENT_NAME, background.Height.ToString(CultureInfo.InvariantCulture)),
                ToPosition(background.PositionX, background.PositionY),
                new XElement(BackgroundXmlConstants.IMAGE_ELEMENT_NAME, Convert.ToBase64String(background.ImageData ?? Array.Empty<byte>())));
        }

        /// <summary>
        /// Items and backgrounds share this element, which stores x and y as attributes formatted
        /// with the invariant culture.
        /// </summary>
        private static XElement ToPosition(double x, double y)
        {
            return new XElement(PositionXmlConstants.ELEMENT_NAME,
                new XAttribute(PositionXmlConstants.POSITION_X_ATTRIBUTE_NAME, x.ToString(CultureInfo.InvariantCulture)),
                new XAttribute(PositionXmlConstants.POSITION_Y_ATTRIBUTE_NAME, y.ToString(CultureInfo.InvariantCulture)));
        }

        private static string ToString(ValueType valueType)
        {
            // A value type outside the four listed is written as an empty string, which leaves the
            // value type element empty.
            return valueType switch
            {
                ValueType.Integer => SchemaItemXmlConstants.VALUE_TYPE_ELEMENT_VAL_INT,
                ValueType.Float => SchemaItemXmlConstants.VALUE_TYPE_ELEMENT_VAL_FLOAT,
                ValueType.Boolean => SchemaItemXmlConstants.VALUE_TYPE_ELEMENT_VAL_BOOL,
                ValueType.Digital => SchemaItemXmlConstants.VALUE_TYPE_ELEMENT_VAL_DIGITAL,
                _ => string.Empty
            };
        }
    }
}
