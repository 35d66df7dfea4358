using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using GalaSoft.MvvmLight.Ioc;

using Visualization.App.Model.Common.ImportExport.Util;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.TrendSystem.Config.Tabs;

namespace Visualization.App.Model.TrendSystem.Config.Util
{
    /// <summary>
    /// Defines utility operations related to the trend configuration file.
    /// </summary>
    internal static class TrendConfigurationUtil
    {
        /// <summary>
        /// The resource key of the default name for the current values tab.
        /// </summary>
        private const string RES_KEY_TXT_CURRENT_VALUES = "TXT_CURRENT_VALUES";

        /// <summary>
        /// The resource key of the default name for the analog output tab.
        /// </summary>
        private const string RES_KEY_TXT_ANALOG_OUTPUT = "TXT_ANALOG_OUTPUT";

        /// <summary>
        /// The resource key of the default name for the digital input tab.
        /// </summary>
        private const string RES_KEY_TXT_DIGITAL_INPUT = "TXT_DIGITAL_INPUT";

        /// <summary>
        /// The resource key of the default name for the digital output tab.
        /// </summary>
        private const string RES_KEY_TXT_DIGITAL_OUTPUT = "TXT_DIGITAL_OUTPUT";


        /// <summary>
        /// Gets the default name for a tab.
        /// </summary>
        /// <param name="tabCategory">The category of the default tab. </param>
        /// <returns>The name of the default tab, localized at best. </returns>
        public static string GetDefaultTabName(TrendTabInfo.TabCategory tabCategory)
        {
            // If no language manager is registered, every default-category case below returns
            // null.
            var languageManager = SimpleIoc.Default.GetInstance<ILanguageManager>();

            switch (tabCategory)
            {
                case TrendTabInfo.TabCategory.AnalogOutput:
                    return languageManager?.GetString(RES_KEY_TXT_ANALOG_OUTPUT);

                case TrendTabInfo.TabCategory.DigitalOutput:
                    return languageManager?.GetString(RES_KEY_TXT_DIGITAL_OUTPUT);

                case TrendTabInfo.TabCategory.DigitalInput:
                    return languageManager?.GetString(RES_KEY_TXT_DIGITAL_INPUT);

                case TrendTabInfo.TabCategory.CurrentValues:
                    return languageManager?.GetString(RES_KEY_TXT_CURRENT_VALUES);

                case TrendTabInfo.TabCategory.UserDefined:
                    // User-defined tabs always carry their own name, so asking for a default name
                    // is an error.
                    throw new ArgumentException("There is no default name for user defined tabs!");

                default:
                    throw new ArgumentException("Default name for tab category not implemented!");
            }
        }


        #region File IO

        /// <summary>
        /// Converts the specified configuration into an XML document.
        /// </summary>
        /// <param name="configuration">The configuration that shall be serialized.</param>
        /// <param name="primarySourceId">The ID of the primary source. </param>
        /// <param name="doAddComments">True to add explanatory comments for the trend lines. </param>
        /// <returns>An XML document containing the serialized configuration. </returns>
        public static XDocument GetXDocument(TrendTabConfiguration configuration, string primarySourceId, bool doAddComments)
        {
            var xDocument = new XDocument(new XDeclaration("1.0", "utf-8", null));

            var xRoot = new XElement(XNamespace.None + XmlConstants.XML_ROOT_NAME);

            // Serialize the trend configuration.
            var trendTabConfiguration = configuration.ToXElement();
            // The explanatory comments are inserted only if the serialized element contains a
            // direct child with this name. Otherwise they are silently skipped.
            var configXml = trendTabConfiguration.Elements().FirstOrDefault(x => x.Name == "TrendTabConfiguration");

            // Add the header elements to the root element.
            xRoot.AddFirst(new XElement(XNamespace.None + XmlConstants.XML_CONFIG_USER_VERSION_NAME, XmlConstants.XML_CONFIG_VERSION));
            // The header order is Version, then PrimarySource, and the tab configuration is
            // appended last. FromXDocument looks these elements up by name.
            xRoot.Add(new XElement(XNamespace.None + XmlConstants.XML_PRIMARY_SOURCE_NAME, primarySourceId));

            // Add explanatory comments for each configured trend line.
            if (doAddComments && configXml != null)
            {
                // AddFirst prepends each comment, so these are added in reverse. In the file they
                // read: the intro line, then <Trendline>, Enabled, Selected, Pct100, Pct0, Offset,
                // Thickness, AxisVisible, and finally </Trendline>.
                configXml.AddFirst(new XComment(" </Trendline> "));
                // The values are formatted with the current culture. They only document the
                // defaults and are never parsed back.
                configXml.AddFirst(new XComment(string.Format("   <AxisVisible>{0}</AxisVisible> ", false)));
                configXml.AddFirst(new XComment(string.Format("   <Thickness>{0}</Thickness> ", 1d)));
                configXml.AddFirst(new XComment(string.Format("   <Offset>{0}</Offset> ", 0d)));
                configXml.AddFirst(new XComment(string.Format("   <Pct0>{0}</Pct0> ", 0d)));
                configXml.AddFirst(new XComment(string.Format("   <Pct100>{0}</Pct100> ", 100d)));
                configXml.AddFirst(new XComment(string.Format("   <Selected>{0}</Selected> ", false)));
                configXml.AddFirst(new XComment(string.Format("   <Enabled>{0}</Enabled> ", true)));
                configXml.AddFirst(new XComment(" <Trendline> "));
                configXml.AddFirst(new XComment(" Default values are not serialized for the trend lines. Default values: "));
            }


            // Add serialized trend configuration to the root element.
            xRoot.Add(trendTabConfiguration);
            xDocument.Add(xRoot);


            return xDocument;
        }

        /// <summary>
        /// Converts the specified XML document into an instance of <see cref="TrendTabConfiguration"/>.
        /// </summary>
        /// <param name="xDocument">An XML document containing the serialized configuration. </param>
        /// <param name="primarySourceId">The ID of the primary source. </param>
        /// <param name="allowEmptyPrimarySourceId">True => Allow empty file tag 'PrimarySource'. False => otherwise.</param>
        /// <returns>The deserialized configuration.</returns>
        /// <exception cref="FileFormatException">The XML document is not in a compatible format.</exception>
        /// <exception cref="NotSupportedException">The XML document specifies a version number that is not supported.</exception>
        public static TrendTabConfiguration FromXDocument(XDocument xDocument, out string primarySourceId, bool allowEmptyPrimarySourceId = false)
        {
            var xRoot = xDocument.Root;
            if (xRoot == null)
            {
                throw new FileFormatException($"XML contains no root element!");
            }

            // The header is validated before the version is checked, so a missing element raises
            // FileFormatException rather than NotSupportedException.
            int version = ParseTrendConfigXmlHeader(xRoot, out var tabConfigElement, out primarySourceId, allowEmptyPrimarySourceId);

            switch (version)
            {
                // Only the version that GetXDocument writes can be read back. Any other integer is
                // rejected.
                case XmlConstants.XML_CONFIG_VERSION:
                    return tabConfigElement.FromXElement<TrendTabConfiguration>();

                default:
                    throw new NotSupportedException($"Trend configuration version {version} is not supported!");
            }
        }

        /// <summary>
        /// Parses the trend configuration file header and extracts the configuration version number, the primary source ID and the contained tab configurations.
        /// </summary>
        /// <param name="root">The root element that shall be parsed. </param>
        /// <param name="tabConfigElement">Returns the XML element containing the configuration for all tabs and trends. </param>
        /// <param name="primarySourceId">Returns the ID of the primary source. </param>
        /// <param name="doAllowEmptyPrimarySource">True => Allow empty file tag 'PrimarySource'. False => otherwise.</param>
        /// <returns>The version number of the configuration that was parsed. </returns>
        /// <exception cref="FileFormatException">
        ///     The XML root element does not match the expected trend configuration version header specification. 
        /// </exception>
        private static int ParseTrendConfigXmlHeader(XContainer root, out XElement tabConfigElement, out string primarySourceId, bool doAllowEmptyPrimarySource)
        {
            // Make sure that there is a version element.
            var versionElement = root.Element(XmlConstants.XML_CONFIG_USER_VERSION_NAME);
            if (versionElement == null)
            {
                // Version, PrimarySource and TrendTabConfiguration are all looked up as direct
                // children of the root.
                throw new FileFormatException("Version element not found!");
            }

            // Make sure that the version element contains a valid integer.
            if (!int.TryParse(versionElement.Value, out var version))
            {
                // The version text must parse as an integer, for example "1"; text such as "1.0"
                // is rejected.
                throw new FileFormatException($"Invalid version '{versionElement.Value}'!");
            }

            // Make sure that there is a primary source element.
            var primarySourceElement = root.Element(XmlConstants.XML_PRIMARY_SOURCE_NAME);
            if (primarySourceElement == null && !doAllowEmptyPrimarySource)
            {
                throw new FileFormatException("Primary source element not found!");
            }

            primarySourceId = primarySourceElement?.Value as string;
            // When empty values are allowed, primarySourceId may come back null or empty, and
            // callers must handle that.
            if ((string.IsNullOrEmpty(primarySourceId)) && !doAllowEmptyPrimarySource)
            {
                throw new FileFormatException("Primary source element was empty!");
            }

            // Get the tab configuration element.
            tabConfigElement = root.Element("TrendTabConfiguration");
            // The version and primary source are assigned before this check, so a missing tab
            // configuration still throws after they have been set.
            if (tabConfigElement == null)
            {
                throw new FileFormatException("Tab configuration element not found!");
            }


            return version;
        }

        #endregion


        #region Nested Classes

        /// <summary>Defines constants used in the XML configuration file.</summary>
        private static class XmlConstants
        {
            /// <summary>
            /// The current version of the configuration.
            /// </summary>
            public const int XML_CONFIG_VERSION = 1;

            /// <summary>
            /// The name of the root element in the XML configuration file.
            /// </summary>
            // ReSharper disable once StringLiteralTypo
            public const string XML_ROOT_NAME = "TrendConfiguration";

            /// <summary>
            /// The name of the element that specifies the version of the trend configuration it is contained within.
            /// </summary>
            // ReSharper disable once StringLiteralTypo
            public const string XML_CONFIG_USER_VERSION_NAME = "Version";

            /// <summary>
            /// The name of the element that specifies the primary source.
            /// </summary>
            // ReSharper disable once StringLiteralTypo
            public const string XML_PRIMARY_SOURCE_NAME = "PrimarySource";
        }

        #endregion
    }
}
