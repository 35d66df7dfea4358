/*
 * Maps the right level written in a license XML file to an enum through XmlEnum names, with None
 * at 0 and the rest numbered 1 to 3 in declared order.
 */
using System.Xml.Serialization;

namespace Common.Licensing
{
    public enum LicenseFileRightLevel
    {
        /// <summary>
        /// XmlSerializer reads and writes the Name text rather than the member name, so the XML
        /// must contain exactly these strings. Any other text cannot be read into this enum.
        /// </summary>
        [XmlEnum(Name = "Kein")]
        None = 0,

        [XmlEnum(Name = "Service")]
        Service,

        [XmlEnum(Name = "Experte")]
        Expert,

        [XmlEnum(Name = "Developer")]
        Developer
    }
}
