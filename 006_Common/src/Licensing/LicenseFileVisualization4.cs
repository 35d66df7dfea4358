/*
 * Models the feature section of a license in XML: equipment IDs, one LicenseBool per feature flag
 * and a maximum version string. Each flag element holds enabled or disabled, and an element
 * missing from the XML leaves its property null. AreAllFeaturesEnabled reads these properties
 * after deserialization. Through LicenseBool's conversion to bool, it treats a null flag the same
 * as a disabled one.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Common.Licensing
{
    public class LicenseFileVisualization4
    {
        /// <summary>
        /// Getter-only and initialized, so it is never null on a new instance. XML wraps the
        /// entries in EquipmentIDs with one EquipmentID element each, and reading adds entries to
        /// this existing list.
        /// </summary>
        [XmlArray(ElementName = "EquipmentIDs")]
        [XmlArrayItem(ElementName = "EquipmentID")]
        public List<string> EquipmentIDs { get; } = new List<string>();

        [XmlElement(ElementName = "Visu4")]
        public LicenseBool Visu4 { get; set; }

        [XmlElement(ElementName = "Multisession")]
        public LicenseBool MultiSession { get; set; }

        [XmlElement(ElementName = "Trending")]
        public LicenseBool Trending { get; set; }

        [XmlElement(ElementName = "TrendingFull")]
        public LicenseBool TrendingFull { get; set; }

        [XmlElement(ElementName = "Scheme")]
        public LicenseBool Scheme { get; set; }

        [XmlElement(ElementName = "NotificationMail")]
        public LicenseBool NotificationMail { get; set; }

        [XmlElement(ElementName = "SystemConfigurationGet")]
        public LicenseBool SystemConfigurationGet { get; set; }

        [XmlElement(ElementName = "SystemConfigurationReSet")]
        public LicenseBool SystemConfigurationReSet { get; set; }

        [XmlElement(ElementName = "SystemConfigurationMailSend")]
        public LicenseBool SystemConfigurationMailSend { get; set; }

        [XmlElement(ElementName = "SystemConfigurationMailRequestLast")]
        public LicenseBool SystemConfigurationMailRequestLast { get; set; }

        [XmlElement(ElementName = "OPCUAsRead")]
        public LicenseBool OpcuAsRead { get; set; }

        [XmlElement(ElementName = "OPCUAsWrite")]
        public LicenseBool OpcuAsWrite { get; set; }

        [XmlElement(ElementName = "ServiceAccess")]
        public LicenseBool ServiceAccess { get; set; }

        [XmlElement(ElementName = "FaultAcknowledge")]
        public LicenseBool FaultAcknowledge { get; set; }

        [XmlElement(ElementName = "ReSetCounters")]
        public LicenseBool ReSetCounters { get; set; }

        [XmlElement(ElementName = "ForceIOs")]
        public LicenseBool ForceIOs { get; set; }

        [XmlElement(ElementName = "KeepLogon")]
        public LicenseBool KeepLogon { get; set; }

        /// <summary>
        /// Kept as plain text; this class compares no versions.
        /// </summary>
        [XmlElement(ElementName = "MaxVersion")]
        public string MaxVersion { get; set; }

        /// <summary>
        /// Used for licence file creations. The method will check, if all licence features are on true.
        /// </summary>
        /// <returns>True if all licence features are true, otherwise false.</returns>
        public bool AreAllFeaturesEnabled()
        {
            // Returns false at the first flag that is null or disabled, so the order of the checks
            // only decides which one exits, not the result. The null test and the bool conversion
            // both treat a null flag as disabled.
            if (Visu4 == null || !Visu4)
            {
                return false;
            }

            // A non-empty equipment list makes the result false even when every flag is enabled.
            // Only a license with no equipment IDs counts as fully enabled; an empty or null list
            // passes.
            if (EquipmentIDs?.Count > 0)
            {
                return false;
            }

            if (MultiSession == null || !MultiSession)
            {
                return false;
            }

            if (Trending == null || !Trending)
            {
                return false;
            }

            if (TrendingFull == null || !TrendingFull)
            {
                return false;
            }

            if (Scheme == null || !Scheme)
            {
                return false;
            }

            if (NotificationMail == null || !NotificationMail)
            {
                return false;
            }

            if (SystemConfigurationGet == null || !SystemConfigurationGet)
            {
                return false;
            }

            if (SystemConfigurationReSet == null || !SystemConfigurationReSet)
            {
                return false;
            }

            if (SystemConfigurationMailSend == null || !SystemConfigurationMailSend)
            {
                return false;
            }

            if (SystemConfigurationMailRequestLast == null || !SystemConfigurationMailRequestLast)
            {
                return false;
            }

            if (OpcuAsRead == null || !OpcuAsRead)
            {
                return false;
            }

            if (OpcuAsWrite == null || !OpcuAsWrite)
            {
                return false;
            }

            if (ServiceAccess == null || !ServiceAccess)
            {
                return false;
            }

            if (FaultAcknowledge == null || !FaultAcknowledge)
            {
                return false;
            }

            if (ReSetCounters == null || !ReSetCounters)
            {
                return false;
            }

            if (ForceIOs == null || !ForceIOs)
            {
                return false;
            }

            if (SystemConfigurationReSet == null || KeepLogon == null || !KeepLogon)
            {
                return false;
            }

            // Reached only when the equipment list is empty and every flag from Visu4 through
            // KeepLogon is present and enabled; MaxVersion plays no part.
            return true;
        }
    }
}
