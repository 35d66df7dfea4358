/*
 * Each method reads the text of an element's child or attribute and, for typed values, parses it.
 * The bool result says whether a value was found and parsed; otherwise the out value falls back to
 * zero or false. The string readers leave null in the out value when nothing is found.
 */
using System.Globalization;
using System.Xml.Linq;

namespace Visualization.App.Utils
{
    /// <summary>
    /// Reads typed values from a child element (or an attribute) of an XML element; false when it
    /// is missing or cannot be parsed. Numbers use the invariant culture.
    /// </summary>
    internal static class XElementTryGetExtensions
    {
        public static bool TryGetString(this XElement element, string name, out string value)
        {
            // A null element or a missing child yields null through the null-conditional chain; an
            // empty child gives an empty string and true.
            value = element?.Element(name)?.Value;
            return value != null;
        }

        public static bool TryGetStringAttr(this XElement element, string name, out string value)
        {
            value = element?.Attribute(name)?.Value;
            return value != null;
        }

        public static bool TryGetInt(this XElement element, string name, out int value)
        {
            value = 0;
            // The out value is reset first, since a failed lookup short-circuits before TryParse
            // runs. Example: the text "1.5" fails the integer parse, giving false and 0.
            return element.TryGetString(name, out var text) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        public static bool TryGetIntAttr(this XElement element, string name, out int value)
        {
            value = 0;
            return element.TryGetStringAttr(name, out var text) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        public static bool TryGetLongAttr(this XElement element, string name, out long value)
        {
            value = 0;
            return element.TryGetStringAttr(name, out var text) && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        public static bool TryGetDouble(this XElement element, string name, out double value)
        {
            value = 0;
            return element.TryGetString(name, out var text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        public static bool TryGetDoubleAttr(this XElement element, string name, out double value)
        {
            value = 0;
            return element.TryGetStringAttr(name, out var text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        public static bool TryGetBool(this XElement element, string name, out bool value)
        {
            value = false;
            // bool.TryParse accepts "true" or "false" in any case, with surrounding whitespace, so
            // "1" gives false.
            return element.TryGetString(name, out var text) && bool.TryParse(text, out value);
        }
    }
}
