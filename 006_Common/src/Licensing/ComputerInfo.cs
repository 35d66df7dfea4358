/*
 * Holds three identity strings describing a machine and its user, serializable as an XML
 * ComputerInfo element, with value equality over all three fields. Merge combines two instances
 * field by field: it keeps this instance's non-empty values and fills the gaps from the other
 * instance.
 */
using System;
using System.Text;
using System.Xml.Serialization;

namespace Common.Licensing {
    [XmlRoot("ComputerInfo")]
    public class ComputerInfo : IEquatable<ComputerInfo> {
        [XmlElement("ComputerDomainName")]
        public string ComputerDomainName { get; set; }

        [XmlElement("WindowsIdentityName")]
        public string WindowsIdentityName { get; set; }

        [XmlElement("UserPrincipalEmail")]
        public string UserPrincipalEmail { get; set; }

        /// <summary>
        /// Returns this same instance, not a copy, when other is null; otherwise it returns a new
        /// instance. For example, this {Domain="", Email="a"} merged with {Domain="d", Email="b"}
        /// gives Domain "d" and Email "a".
        /// </summary>
        public ComputerInfo Merge(ComputerInfo other) {
            if (other == null) {
                return this;
            }

            return new ComputerInfo {
                ComputerDomainName = MergePreferLeft(ComputerDomainName, other.ComputerDomainName),
                WindowsIdentityName = MergePreferLeft(WindowsIdentityName, other.WindowsIdentityName),
                UserPrincipalEmail = MergePreferLeft(UserPrincipalEmail, other.UserPrincipalEmail)
            };
        }

        /// <summary>
        /// Each value except the last is followed by ", " and a line break. The last value ends
        /// with a line break only.
        /// </summary>
        public override string ToString() {
            var sb = new StringBuilder();
            sb.Append(nameof(ComputerDomainName)).Append("=").Append(ComputerDomainName).AppendLine(", ");
            sb.Append(nameof(WindowsIdentityName)).Append("=").Append(WindowsIdentityName).AppendLine(", ");
            sb.Append(nameof(UserPrincipalEmail)).Append("=").AppendLine(UserPrincipalEmail);
            return sb.ToString();
        }

        /// <summary>
        /// Null and empty both count as missing, so an empty left yields right even when right is
        /// null.
        /// </summary>
        private static string MergePreferLeft(string left, string right) {
            return !string.IsNullOrEmpty(left) ? left : right;
        }

        public bool Equals(ComputerInfo other) {
            if (ReferenceEquals(null, other)) {
                return false;
            }

            if (ReferenceEquals(this, other)) {
                return true;
            }

            // The strings are compared ordinally and case-sensitively, and two nulls compare as
            // equal.
            return ComputerDomainName == other.ComputerDomainName && WindowsIdentityName == other.WindowsIdentityName &&
                   UserPrincipalEmail == other.UserPrincipalEmail;
        }

        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj)) {
                return false;
            }

            if (ReferenceEquals(this, obj)) {
                return true;
            }

            // The exact runtime types must match, so through this overload a derived instance
            // never equals a base instance.
            if (obj.GetType() != GetType()) {
                return false;
            }

            return Equals((ComputerInfo)obj);
        }

        public override int GetHashCode() {
            return HashCode.Combine(ComputerDomainName, WindowsIdentityName, UserPrincipalEmail);
        }

        /// <summary>
        /// The static object.Equals handles null on either side before calling the override, so two
        /// nulls are equal.
        /// </summary>
        public static bool operator ==(ComputerInfo left, ComputerInfo right) {
            return Equals(left, right);
        }

        public static bool operator !=(ComputerInfo left, ComputerInfo right) {
            return !Equals(left, right);
        }
    }
}
