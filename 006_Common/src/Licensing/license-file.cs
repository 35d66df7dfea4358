/*
 * Defines the object model that XmlSerializer maps the license XML onto: user details, rights,
 * visualization settings, validity and integrity data under one root element. Rights is read and
 * written by hand, so every child element becomes a key/value entry whatever its name.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Common.Licensing {
    [XmlRoot("FroAccess")]
    public class LicenseFile {
        public LicenseFileUser User { get; set; }
        public LicenseFileRights Rights { get; set; }
        public LicenseFileVisualization4 Visualization4 { get; set; }
        public LicenseFileValidity Validity { get; set; }
        public LicenseFileIntegrity Integrity { get; set; }

        /// <summary>
        /// Excluded from the XML mapping. The reader fills it with the exact document text, which
        /// signature checking and WriteLicense use.
        /// </summary>
        [XmlIgnore]
        public string ContentXml { get; set; }
    }

    public class LicenseFileUser {
        [XmlElement(ElementName = "Company")]
        public string Company { get; set; }

        [XmlElement(ElementName = "FirstName")]
        public string FirstName { get; set; }

        [XmlElement(ElementName = "LastName")]
        public string LastName { get; set; }

        [XmlElement(ElementName = "Occupation")]
        public string Occupation { get; set; }

        [XmlElement(ElementName = "ID")]
        public string Id { get; set; }
    }

    public class LicenseFileRightsEntry {
        public string Key { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// Maps the stored text to a rights level. Null, empty and one listed string give None, and
        /// three other strings give Expert, Service and Developer. Any other value is logged as a
        /// warning and also treated as None. Matching is exact and case-sensitive.
        /// </summary>
        public LicenseFileRightLevel ValueAsEnum {
            get {
                switch (Value) {
                    case null:
                    case "":
                    case "Kein":
                        return LicenseFileRightLevel.None;
                    case "Experte":
                        return LicenseFileRightLevel.Expert;
                    case "Service":
                        return LicenseFileRightLevel.Service;
                    case "Developer":
                        return LicenseFileRightLevel.Developer;
                }

                Logging.Logger.Default().Warn($"Unknown license file permission value: {Value}");
                return LicenseFileRightLevel.None;
            }
        }

        public override string ToString() {
            return $"{nameof(LicenseFileRightsEntry)}: {Key}: {Value}";
        }
    }

    public class LicenseFileRights : IXmlSerializable {
        public List<LicenseFileRightsEntry> Entries { get; set; } = new List<LicenseFileRightsEntry>();

        public XmlSchema GetSchema() {
            return null;
        }

        /// <summary>
        /// Remembers the depth of the Rights element, then turns each deeper element into an entry
        /// with its local name as Key and its text as Value. It returns once it reaches an element
        /// at that depth or above.
        /// </summary>
        public void ReadXml(XmlReader reader) {
            reader.MoveToContent();
            int depth = reader.Depth;
            while (reader.Read()) {
                // Non-element nodes such as whitespace, text and end tags are skipped.
                if (reader.NodeType != XmlNodeType.Element) {
                    continue;
                }

                if (reader.Depth <= depth) {
                    return;
                }

                string key = reader.LocalName;
                string value = reader.ReadElementContentAsString();
                var entry = new LicenseFileRightsEntry { Key = key, Value = value };
                Entries.Add(entry);
            }
        }

        public void WriteXml(XmlWriter writer) {
            if (Entries == null) {
                return;
            }

            // Iterates over a snapshot of the list, and a null Value is written as an empty
            // element.
            foreach (var right in Entries.ToArray()) {
                writer.WriteElementString(right.Key ?? string.Empty,
                    right.Value ?? string.Empty);
            }
        }
    }
}
