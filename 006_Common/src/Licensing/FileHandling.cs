/*
 * Reads license XML from a file or a SecureString and writes it back to disk, combining the
 * signature validation in CertificateHandling with plain XML deserialization. Each read goes over
 * the same seekable stream twice. First ValidateLicense parses and checks it, then
 * ReadLicenseFileWithoutValidation rewinds and deserializes it again for the caller. Most failures
 * are logged and turned into null or false instead of being thrown.
 */
using System;
using System.IO;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

using Common.Util;

using Logging;

namespace Common.Licensing {
    public static class FileHandling {
        /// <summary>
        ///     Writes the provided license to disk under the provided filename.
        /// </summary>
        public static void WriteLicense(string filename, LicenseFile license) {
            // Writes the raw text kept in ContentXml rather than reserializing the object, so the
            // text captured when reading is stored unchanged. A null license or empty text is
            // logged and nothing is written, and write errors are logged rather than rethrown.
            if (license == null
                || string.IsNullOrEmpty(license.ContentXml)) {
                Logger.Default().Error("Provided an empty license file to write.");
                return;
            }

            try {
                File.WriteAllText(filename, license.ContentXml, encoding: Encoding.UTF8);
            } catch (Exception e) {
                Logger.Default().Error("Error writing the license file", e);
            }
        }

        /// <summary>
        /// Returns the deserialized license together with its validity, so a readable but invalid
        /// license is still returned, paired with false. The file is opened outside the try blocks,
        /// so a missing file throws to the caller.
        /// </summary>
        public static (LicenseFile, bool) ReadLicense(string filename) {
            using var inputFileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            bool isValid;
            try {
                isValid = CertificateHandling.ValidateLicense(inputFileStream);
                Logger.Default().Info("ReadLicense: stage one license validation done: " + (isValid ? "ok" : "failed"));
            } catch (Exception exc) {
                Logger.Default().Error("ReadLicense : ", exc);
                return (null, false);
            }

            try {
                var license = ReadLicenseFileWithoutValidation(inputFileStream);
                Logger.Default().Info("ReadLicense: stage two license deserialization done: " +
                                       (license != null ? "ok" : "failed"));
                return (license, isValid);
            } catch (Exception e) {
                Logger.Default().Error("ReadLicense: ", e);
                return (null, isValid);
            }
        }

        /// <summary>
        /// Discards the license unless it passed validation.
        /// </summary>
        public static LicenseFile ReadLicense(SecureString licenseContent) {
            var license = ReadLicense(licenseContent, out var isValid);
            return isValid ? license : null;
        }

        /// <summary>
        /// Copies the plain text into a memory stream through a StreamWriter and rewinds the stream
        /// before validation. Any exception, including one from validation, is logged and yields
        /// null with isValid set to false.
        /// </summary>
        public static LicenseFile ReadLicense(SecureString licenseContent, out bool isValid) {
            try {
                var plainLicense = licenseContent.ToPlainString();
                using var temporaryStream = new MemoryStream(plainLicense.Length);
                using var licenseFileWriter = new StreamWriter(temporaryStream);
                licenseFileWriter.Write(plainLicense);
                licenseFileWriter.Flush();
                temporaryStream.Position = 0;
                return ReadAndValidateLicenseFile(temporaryStream, out isValid);
            } catch (Exception exc) {
                Logger.Default().Error("ReadLicense : ", exc);
                isValid = false;
                return null;
            }
        }

        /// <summary>
        /// Exceptions from validation are not caught here. Only a deserialization failure is
        /// logged; in that case the method returns null while isValid keeps the validation result.
        /// </summary>
        private static LicenseFile ReadAndValidateLicenseFile(Stream fileStream, out bool isValid) {
            isValid = CertificateHandling.ValidateLicense(fileStream);
            try {
                return ReadLicenseFileWithoutValidation(fileStream);
            } catch (Exception ex) {
                Logger.Default().Error("[ReadAndValidateLicenseFile] Failed to deserialize license file.", ex);
            }

            return null;
        }

        /// <summary>
        ///     Attempts to deserialize a license file from the provided <see cref="Stream" />
        ///     without running a validation check first.
        /// </summary>
        /// <param name="fileStream">The license file to deserialize</param>
        /// <returns>The deserialized license file</returns>
        public static LicenseFile ReadLicenseFileWithoutValidation(Stream fileStream) {
            if (fileStream == null) {
                return null;
            }

            // reset stream pointer
            fileStream.Seek(0, SeekOrigin.Begin);

            // leaveOpen keeps the caller's stream open, so it can be read again after this reader
            // is disposed.
            using var streamReader = new StreamReader(fileStream, Encoding.UTF8, detectEncodingFromByteOrderMarks: false,
                bufferSize: 1024, leaveOpen: true);
            // The full text is read first so it can be kept in ContentXml; the signature check
            // later parses that same text.
            var xmlText = streamReader.ReadToEnd();
            using var stringReader = new StringReader(xmlText);
            using var xmlReader = XmlReader.Create(stringReader);
            var serializer = new XmlSerializer(typeof(LicenseFile));
            var license = serializer.Deserialize(xmlReader) as LicenseFile;
            if (license != null) {
                license.ContentXml = xmlText;
            }

            return license;
        }
    }
}
