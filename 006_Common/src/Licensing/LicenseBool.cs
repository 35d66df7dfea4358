/*
 * Reads and writes a boolean license flag in XML as the text enabled or disabled. It also converts
 * implicitly to and from bool and string, so license classes can test a flag directly. A null
 * instance converts to false, so a missing element counts as a disabled feature.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Common.Licensing
{
    /// <summary>
    /// Value object to model the literals enabled and disabled.
    /// </summary>
    public class LicenseBool : IXmlSerializable
    {
        private const string ENABLED = "enabled";
        private const string DISABLED = "disabled";

        [Obsolete("Just for automatic deserialization, do not use", true)]
        public LicenseBool()
        {
        }

        public LicenseBool(bool value)
        {
            Value = value;
        }
        public bool Value { get; set; }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }

            // Steps past the start tag onto the text node. The ordinal match is case-sensitive, so
            // only the exact text enabled gives true; Enabled gives false. The next Read leaves
            // the text so ReadEndElement finds the closing tag.
            reader.ReadStartElement();
            Value = reader.Value.Equals(ENABLED, StringComparison.Ordinal);
            reader.Read();
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentException("XmlWriter must not be null", nameof(writer));
            }

            writer.WriteString(Value ? ENABLED : DISABLED);
        }

        public static implicit operator bool(LicenseBool value)
        {
            return value != null && value.Value;
        }

        public static implicit operator LicenseBool(bool value)
        {
            return new LicenseBool(value);
        }

        [Obsolete("Just for automatic deserialization, do not use", true)]
        public static implicit operator LicenseBool(string stringValue)
        {
            // Unlike ReadXml, this ignores case by upper-casing both sides, so ENABLED gives true;
            // a null string throws.
            return new LicenseBool(string.Equals(stringValue.ToUpperInvariant(), ENABLED.ToUpperInvariant(), StringComparison.Ordinal));
        }

        public static implicit operator string(LicenseBool value)
        {
            return (value != null && value.Value).ToString();
        }

        public override string ToString()
        {
            // Gives True or False, not the enabled and disabled text that WriteXml writes.
            return (string)this;
        }
    }
}
