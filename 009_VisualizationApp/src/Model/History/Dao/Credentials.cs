/*
 * Holds one way of getting access to a device or its historical data: a credentials type plus only
 * the fields that type needs, set by the matching constructor and left null otherwise.
 */
using System;

namespace Visualization.App.Model.History.Dao
{
    /// <summary>
    /// This class specifies different types of access possibilities to specific devices/historical data.
    /// This class can be serialized/de-serialized because it is part of the corresponding SpecificDevice.Device object
    /// </summary>
    internal class Credentials
    {
        public enum Type
        {
            Unknown,
            UserCode,
            UserPasswordCombination,
            LicenseFile,
            ApplicationLicense
        }

        public Type CredentialsType { get; set; }
        // only used if Type is UserCode
        public int? UserCode { get; set; }
        // only in use, if auth type User Password Combination is used
        public string UserName { get; set; }
        public string UserPassword { get; set; }
        // only used if Type is LicenseFile
        public string LicenseFilePath { get; set; }

        /// <summary>
        /// Marked obsolete with error set to true, so calling it from code fails to compile, while
        /// serializers that create the object by reflection can still use it.
        /// </summary>
        [Obsolete("Only for deserialization", true)]
        public Credentials()
        {

        }

        public Credentials(int userCode)
        {
            CredentialsType = Type.UserCode;
            UserCode = userCode;
        }

        public Credentials(string userName, string userPassword)
        {
            CredentialsType = Type.UserPasswordCombination;
            UserName = userName;
            UserPassword = userPassword;
        }

        public Credentials(string licenseFilePath)
        {
            CredentialsType = Type.LicenseFile;
            LicenseFilePath = licenseFilePath;
        }

        /// <summary>
        /// Only ApplicationLicense is accepted, since it needs no further data; any other value,
        /// such as UserCode, throws an ArgumentException.
        /// </summary>
        public Credentials(Type type)
        {
            if (type != Type.ApplicationLicense)
                throw new ArgumentException("This Constructor is only for ApplicationLicense types");
            CredentialsType = Type.ApplicationLicense;
        }
    }
}
