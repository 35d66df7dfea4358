/*
 * Credentials that log in with the program's own licence file, the one the app keeps as
 * "visualization.lic" in the cache root directory. The file is read when the credentials are made;
 * without it the content is empty, so no licence loads from it.
 */
using System.IO;
using System.Security;
using System.Text;

using Common.Licensing;
using Common.Util;

using Communication.Common.Caching;

namespace Communication.Common.Api.Requests.Login
{
    public sealed class ProgramLicenseFileCredentials : LicenseCredentialsBase
    {
        private const string PROGRAM_LICENSE_FILE_NAME = "visualization.lic";

        /// <summary>Backing field</summary>
        private LicenseFileVisualization4 _LicenseContent = null;

        public override SecureString LicenseFileContent { get; }

        public override LicenseFileVisualization4 LicenseContent => _LicenseContent ??=
            FileHandling.ReadLicense(LicenseFileContent)?.Visualization4;

        public ProgramLicenseFileCredentials() : base(CredentialsType.License)
        {
            var path = Path.Combine(CacheDirectoryUtil.CacheRootDir, PROGRAM_LICENSE_FILE_NAME);
            LicenseFileContent = File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8).ToSecureString() : new SecureString();
        }

        /// <inheritdoc />
        public override object Clone() => new ProgramLicenseFileCredentials();
    }
}
