/*
 * Names the XML elements, attributes and fixed values of the schema file: a versioned root holding
 * pages, each page holding items and a background, and each item carrying position, connection id,
 * font size and format settings. Several value strings here spell enum members differently from
 * the C# enums, so mapping between file and model goes through these constants.
 */
namespace Visualization.App.Model.SystemSchema.IO
{
    internal static class SchemaXmlDefinitions
    {
        public const int SCHEMA_XML_VERSION = 2;

        public const string ROOT_ELEMENT_NAME = "Schema";
        public const string VERSION_ELEMENT_NAME = "Version";
        public const string PAGES_ELEMENT_NAME = "Pages";
        
        public static class BackgroundXmlConstants
        {
            public const string ELEMENT_NAME = "Background";

            /// <summary>
            /// SchemaItem's value type uses the same "Type" name; the two are told apart only by
            /// the enclosing element.
            /// </summary>
            public const string IMAGE_TYPE_ELEMENT_NAME = "Type";
            /// <summary>
            /// Case differs from ISchemaBackground.BackgroundImageType and BMP does not spell
            /// Bitmap, so a case-sensitive parse matches none of these and a case-insensitive one
            /// still misses BMP.
            /// </summary>
            public const string IMAGE_TYPE_JPEG_VALUE = "JPEG";
            public const string IMAGE_TYPE_PNG_VALUE = "PNG";
            public const string IMAGE_TYPE_GIF_VALUE = "GIF";
            public const string IMAGE_TYPE_BITMAP_VALUE = "BMP";
            public const string IMAGE_TYPE_SVG_VALUE = "SVG";

            public const string IMAGE_ELEMENT_NAME = "Image";
            public const string IMAGE_WIDTH_ELEMENT_NAME = "Width";
            public const string IMAGE_HEIGHT_ELEMENT_NAME = "Height";
        }

        public static class ConnectionIdentifierXmlConstants
        {
            public const string ELEMENT_NAME = "ConnectionId";
            /// <summary>
            /// BoilerId and four version parts are attributes of ConnectionId, for example Major=1
            /// Minor=2 Build=3 Revision=4.
            /// </summary>
            public const string BOILER_ID_ATTRIBUTE_NAME = "BoilerId";
            public const string BOILER_VERSION_MAJOR_ATTRIBUTE_NAME = "Major";
            public const string BOILER_VERSION_MINOR_ATTRIBUTE_NAME = "Minor";
            public const string BOILER_VERSION_BUILD_ATTRIBUTE_NAME = "Build";
            public const string BOILER_VERSION_REVISION_ATTRIBUTE_NAME = "Revision";
        }

        public static class FontSizeXmlConstants
        {
            public const string ELEMENT_NAME = "FontSize";
            /// <summary>
            /// These strings equal the FontSize enum member names, so each maps one-to-one by name.
            /// </summary>
            public const string FONT_SIZE_DEFAULT = "Default";
            public const string FONT_SIZE_SMALL = "Small";
            public const string FONT_SIZE_EXTRA_SMALL = "ExtraSmall";
            public const string FONT_SIZE_LARGE = "Large";
            public const string FONT_SIZE_EXTRA_LARGE = "ExtraLarge";
        }

        public static class FormatSettingsXmlConstants
        {
            public const string ELEMENT_NAME = "FormatSetting";
            /// <summary>
            /// Below and Above are shorter than FormatSettingsKind's BelowThreshold and
            /// AboveThreshold, and FormatSettingsKind.Undefined has no string here.
            /// </summary>
            public const string THRESHOLD_KIND_ELEMENT_NAME = "FormatSettingsKind";
            
            public const string KIND_DEFAULT_VALUE = "Default";
            public const string KIND_BELOW_VALUE = "Below";
            public const string KIND_ABOVE_VALUE = "Above";
            public const string KIND_EQUALS_VALUE = "Equals";
            
            public const string IS_ENABLED_ELEMENT_NAME = "Enabled";
            public const string IS_FLASHING_ENABLED_ELEMENT_NAME = "Flashing";
            public const string COLOR_ELEMENT_NAME = "Color";

            public const string THRESHOLD = "Threshold";
        }
        
        public static class PageXmlConstants
        {
            public const string ELEMENT_NAME = "SchemaPage";
            public const string ITEMS_ELEMENT_NAME = "Items";
            public const string NAME_ELEMENT_NAME = "Name";
            public const string ID_ELEMENT_NAME = "Id";
        }

        public static class PositionXmlConstants
        {
            public const string ELEMENT_NAME = "Position";
            /// <summary>
            /// X and Y are attributes of Position, not child elements.
            /// </summary>
            public const string POSITION_X_ATTRIBUTE_NAME = "X";
            public const string POSITION_Y_ATTRIBUTE_NAME = "Y";
        }
        
        public static class SchemaItemXmlConstants
        {
            public const string ELEMENT_NAME = "SchemaItem";
            public const string CAPTION_ELEMENT_NAME = "Caption";
            public const string VALUE_TYPE_ELEMENT_NAME = "Type";
            /// <summary>
            /// Bool spells ValueType.Boolean differently, and ValueType.Unknown has no string.
            /// </summary>
            public const string VALUE_TYPE_ELEMENT_VAL_INT = "Integer";
            public const string VALUE_TYPE_ELEMENT_VAL_FLOAT = "Float";
            public const string VALUE_TYPE_ELEMENT_VAL_BOOL = "Bool";
            public const string VALUE_TYPE_ELEMENT_VAL_DIGITAL = "Digital";
            /// <summary>
            /// These hold the captions ISchemaValueItem exposes beside its editable Caption.
            /// </summary>
            public const string ORIGINAL_CAPTION_ELEMENT_NAME = "OriginalCaption";
            public const string ORIGINAL_FULL_QUALIFIED_CAPTION_ELEMENT_NAME = "OriginalFullQualifiedCaption";
            public const string VALUE_ID_ELEMENT_NAME = "ValueId";
            public const string FORMAT_SETTINGS_ELEMENT_NAME = "FormatSettings";
            public const string DO_RENDER_VALUE_ONLY_ELEMENT_NAME = "RenderOnlyValue";
            public const string ICON_ELEMENT_NAME = "Icon";
            public const string PAGE_LINK_ELEMENT_NAME = "PageLink";
        }
    }
}
