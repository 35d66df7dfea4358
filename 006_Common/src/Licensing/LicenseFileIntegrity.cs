/*
 * Holds two keys and a chain whose entries serialize as repeated, unwrapped elements.
 */
using System.Xml.Serialization;

namespace Common.Licensing
{
    public class LicenseFileIntegrity
    {
        public string Key1 { get; set; }

        public string Key2 { get; set; }

        [XmlElement]
        public string[] Chain { get; set; }
    }
}
