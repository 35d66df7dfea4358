/*
 * Holds the issuer and the issue and expiry dates. In XML the dates are short date strings in the
 * de-AT culture's pattern; code uses the DateTime properties.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;

namespace Common.Licensing
{
    public class LicenseFileValidity
    {
        [XmlIgnore]
        private readonly DateTimeFormatInfo _DateTimeFormat = new CultureInfo("de-AT").DateTimeFormat;

        [XmlElement(ElementName = "Issuer")]
        public string IssuerCompany { get; set; }

        [XmlElement(ElementName = "IssuerName")]
        public string IssuerName { get; set; }

        [XmlElement(ElementName = "DateOfIssue")]
        public string DateOfIssueString
        {
            get => DateOfIssue.ToString(_DateTimeFormat.ShortDatePattern, CultureInfo.InvariantCulture);
            set => DateOfIssue = DateTime.Parse(value, _DateTimeFormat);
        }

        [XmlIgnore]
        public DateTime DateOfIssue { get; set; }

        [XmlElement(ElementName = "DateOfExpiry")]
        public string DateOfExpiryString
        {
            get => DateOfExpiry.ToString(_DateTimeFormat.ShortDatePattern, CultureInfo.InvariantCulture);
            // Moves expiry to the last second of the given day: a day D parses as D at midnight,
            // then plus one day minus one second gives D 23:59:59, so the whole day stays valid.
            // The getter writes only the date.
            set
            {
                DateOfExpiry = DateTime.Parse(value, _DateTimeFormat);
                DateOfExpiry = DateOfExpiry.AddDays(1);
                DateOfExpiry = DateOfExpiry.AddSeconds(-1);
            }
        }

        [XmlIgnore]
        public DateTime DateOfExpiry { get; set; }
    }
}
