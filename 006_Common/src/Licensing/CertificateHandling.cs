/*
 * Decides whether a license document is genuine in two steps: it rebuilds the certificate chain
 * carried in the license against a root certificate taken from the resources, then checks an ECDSA
 * signature over the license XML with the leaf certificate's public key. ValidateLicense drives
 * the flow. It rewinds and deserializes the stream and hands the license to
 * ValidateLicenseCertificates. Only when the chain is trusted does it pass the leaf certificate
 * and the raw XML text to ValidateSignature. PEM blocks are parsed by finding header and footer
 * markers and Base64-decoding what lies between them. Two signature formats are accepted, and
 * which one applies depends on which integrity key is filled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;

using Common.Util;

using System.Formats.Asn1;

using System.Text;

using Logging;

namespace Common.Licensing {
    public static class CertificateHandling {
        /// <summary>
        /// Returns false for a null stream, an unreadable license or an untrusted chain. The stream
        /// must be seekable because it is rewound here and again by the deserializer. Exceptions
        /// thrown while parsing the XML or checking the signature are not caught here and reach the
        /// caller.
        /// </summary>
        public static bool ValidateLicense(Stream fileStream) {
            if (fileStream == null) {
                return false;
            }

            fileStream.Seek(0, SeekOrigin.Begin);
            var license = FileHandling.ReadLicenseFileWithoutValidation(fileStream);
            if (license == null) {
                return false;
            }

            // The leaf certificate is returned together with the chain result, so the signature is
            // checked with the same certificate that passed chain validation.
            var (validateRootCertificates, licenseCertificate) = ValidateLicenseCertificates(license);
            if (!validateRootCertificates) {
                return false;
            }

            return ValidateSignature(licenseCertificate, license.ContentXml, license.Integrity);
        }

        /// <summary>
        /// Builds a PEM armor line. For the type CERTIFICATE this gives -----BEGIN
        /// CERTIFICATE-----, which is 27 characters long.
        /// </summary>
        public static string GetHeaderString(string type) {
            return "-----BEGIN " + type + "-----";
        }

        public static string GetFooterString(string type) {
            return "-----END " + type + "-----";
        }

        /// <summary>
        /// Takes the first certificate of the PEM bundle stored in the resources as the trust
        /// anchor. The caller is responsible for disposing it.
        /// </summary>
        private static X509Certificate2 GetRootCertificate() {
            return GetCertificatesFromPem(LicensingResources.RootCaCertificate)[0];
        }

        /// <summary>
        /// Checks if the license file's trust chain is valid
        /// </summary>
        private static (bool, X509Certificate2) ValidateLicenseCertificates(
            LicenseFile license) {
            if (license.Integrity.Chain == null) return (false, null);

            using var rootCert = GetRootCertificate();

            var intermediates = new X509Certificate2Collection();
            // Each chain entry may hold several concatenated PEM certificates, and all of them are
            // flattened into one collection in their original order.
            foreach (var cert in license.Integrity.Chain) {
                intermediates.AddRange(GetCertificatesFromPem(cert));
            }

            // The first certificate is treated as the license certificate and the rest as
            // intermediates, so with fewer than two certificates there would be no intermediate to
            // offer the chain builder.
            if (intermediates.Count < 2) {
                Logger.Default().Error("Could not read License verification");
                return (false, null);
            }

            var licenseChainIntermediates = new X509Certificate2Collection();
            X509Certificate2 licenseCert = null;
            // Index 0 becomes the signing certificate, and every later certificate is an
            // intermediate.
            for (var i = 0; i < intermediates.Count; i++) {
                if (i == 0) {
                    licenseCert = intermediates[i];
                } else {
                    licenseChainIntermediates.Add(intermediates[i]);
                }
            }

            if (licenseCert == null || licenseChainIntermediates.Count == 0) {
                Logger.Default().Error("Reading X509Certificate failed enough to abort license verification");
                return (false, null);
            }

            return (IsChainTrusted(licenseCert, licenseChainIntermediates, rootCert), licenseCert);
        }

        private static X509Certificate2Collection GetCertificatesFromPem(string certificates) {
            if (certificates == null) {
                return null;
            }

            var certs = new X509Certificate2Collection();
            // index is advanced to the position of the footer returned by GetBytesFromPem, so the
            // next search begins past the current block's header. The loop stops when no further
            // header is found; that case returns null and also sets index to the string length.
            for (var index = 0; index < certificates.Length;) {
                var bytes = GetBytesFromPem(certificates, out index, index);
                if (bytes == null) {
                    break;
                }

                // Each decoded block is loaded as one X509 certificate, and malformed certificate
                // data throws to the caller.
                certs.Add(new X509Certificate2(bytes));
            }

            return certs;
        }

        /// <summary>
        /// Returns the decoded bytes of the first PEM block of the given type at or after
        /// startIndex, and sets end to the index where that block's footer starts. Null input
        /// yields an empty array with end set to 0. When no further header exists, it yields null
        /// with end set to the string length.
        /// </summary>
        public static byte[] GetBytesFromPem(string pem, out int end, int startIndex = 0, string type = "CERTIFICATE") {
            if (pem == null) {
                end = 0;
                return Array.Empty<byte>();
            }

            var header = GetHeaderString(type);
            var footer = GetFooterString(type);
            var start = pem.IndexOf(header, startIndex, StringComparison.InvariantCulture);
            if (start == -1) {
                end = pem.Length;
                return null;
            }

            // The content is taken to begin one character after the header, which skips a single
            // line break. For example, a header at index 0 with length 27 puts the Base64 text at
            // index 28.
            var contentIndex = start + header.Length + 1;
            end = pem.IndexOf(footer, contentIndex, StringComparison.InvariantCulture);
            return Convert.FromBase64String(pem.Substring(contentIndex, end - contentIndex));
        }

        /// <summary>
        /// Lets the platform chain builder accept an unknown root, then separately requires that
        /// the chain it built ends at exactly the supplied root, compared by raw certificate bytes.
        /// Revocation is not checked. The collection initializer appends the root last, so
        /// customTrust[^1] is that root.
        /// </summary>
        private static bool IsChainTrusted(X509Certificate2 certificate,
            X509Certificate2Collection intermediates,
            X509Certificate2 trustedRoot) {
            var customTrust =
                new X509Certificate2Collection(intermediates) { trustedRoot };

            using var chain = new X509Chain {
                ChainPolicy = {
                    RevocationMode = X509RevocationMode.NoCheck,
                    VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority
                }
            };

            chain.ChainPolicy.ExtraStore.AddRange(customTrust);
            bool isValidChain = chain.Build(certificate);
            // If the builder ends the chain at any other certificate, the last element differs
            // from the root, and the result is false even when Build succeeded.
            var lastElement = chain.ChainElements[^1];
            bool isSameRoot = lastElement.Certificate.RawData.SequenceEqual(customTrust[^1].RawData);
            return isValidChain && isSameRoot;
        }

        // === Licensing core ===

        private static bool ValidateSignature(X509Certificate2 signingCert, string licenseText, LicenseFileIntegrity integrity) {
            // When Key2 is filled it takes precedence, and Key1 is ignored.
            var signature = integrity.Key1;
            var signature2 = integrity.Key2;

            // use two signature check for backward compatibility
            if (string.IsNullOrEmpty(signature2)) {
                return ValidateSignatureKey1(signingCert, licenseText, signature);
            }

            return ValidateSignatureKey2(signingCert, licenseText, signature2);
        }

        /// <summary>
        /// Handles the older format. The document without its Integrity element is saved with
        /// XDocument's default formatting, and those bytes are verified. The signature bytes go
        /// straight to VerifyData, which for ECDsa expects r and s concatenated.
        /// </summary>
        private static bool ValidateSignatureKey1(X509Certificate2 signingCert, string licenseText, string signature) {
            var xDoc = XDocument.Parse(licenseText);
            // The signature cannot cover itself, so the Integrity element is removed before the
            // bytes are rebuilt. If either element is missing, nothing is removed.
            xDoc.Element("FroAccess")?.Element("Integrity")?.Remove();

            using var bytes = new MemoryStream();
            xDoc.Save(bytes);

            byte[] signedData = HexadecimalStringToByteArray_Rev4(signature);
            var key = ECDsaCertificateExtensions.GetECDsaPublicKey(signingCert);
            // Saving left the stream at its end, so it is rewound to let VerifyData hash the whole
            // document.
            bytes.Seek(0, SeekOrigin.Begin);

            return key.VerifyData(bytes, signedData, HashAlgorithmName.SHA256);
        }

        private static bool ValidateSignatureKey2(X509Certificate2 signingCert, string licenseText,
            string signature) {
            // Handles the newer format. The signed bytes are the document serialized without
            // indentation or XML declaration and encoded as UTF-8. The signature arrives
            // DER-encoded and is first converted to fixed-width r and s values.
            var xDoc = XDocument.Parse(licenseText);
            xDoc.Element("FroAccess")?.Element("Integrity")?.Remove();
            var xmlContent = xDoc.ToString(SaveOptions.DisableFormatting);
            var data = Encoding.UTF8.GetBytes(xmlContent);
            var signatureDerFormat = HexadecimalStringToByteArray_Rev4(signature);
            var key = ECDsaCertificateExtensions.GetECDsaPublicKey(signingCert);
            // The part length is the key size rounded up to whole bytes. A 256-bit key gives
            // (256+7)/8 = 32, so the converted signature is 64 bytes; a 521-bit key gives 66.
            var signedData = ConvertFromDerFormat(signatureDerFormat, (key.KeySize + 7) / 8);
            return key.VerifyData(data, signedData, HashAlgorithmName.SHA256);

        }

        /// <summary>
        /// Converts a hexadecimal representation of a string to a byte array
        /// <see href="https://stackoverflow.com/a/24810136/9476111"/>
        /// </summary>
        private static byte[] HexadecimalStringToByteArray_Rev4(string input) {
            // Reads two characters per output byte and parses each pair as base 16, so "0AFF"
            // becomes {0x0A, 0xFF}. With an odd length, the last character is ignored.
            var outputLength = input.Length / 2;
            var output = new byte[outputLength];

            using (var sr = new StringReader(input)) {
                for (var i = 0; i < outputLength; i++) {
                    output[i] =
                        Convert.ToByte(new string(new char[2] { (char)sr.Read(), (char)sr.Read() }), 16);
                }

                return output;
            }
        }

        /// <summary>
        /// Unpacks the DER SEQUENCE of the two INTEGERs r and s and rewrites it as r followed by s,
        /// each left-padded with zeros to partLength bytes. The unsigned big-endian export drops
        /// the extra sign byte that DER adds when the top bit is set. Any parse error is logged as
        /// fatal and rethrown.
        /// </summary>
        private static byte[] ConvertFromDerFormat(byte[] signature, int partLength) {
            try {
                // Convert DER encoding to IEEE P1363
                AsnReader reader = new AsnReader(signature, AsnEncodingRules.DER);
                var sequenceReader = reader.ReadSequence();
                BigInteger R = sequenceReader.ReadInteger();
                BigInteger S = sequenceReader.ReadInteger();
                byte[] R_bytes = R.ToByteArray(isUnsigned: true, isBigEndian: true);
                byte[] S_bytes = S.ToByteArray(isUnsigned: true, isBigEndian: true);
                // For example, with partLength 32 an r of 31 bytes gets one leading zero byte, so
                // both halves have the same width.
                byte[] r_part = PadLeft(R_bytes, partLength);
                byte[] s_part = PadLeft(S_bytes, partLength);
                byte[] signature_bytes = r_part.Concat(s_part).ToArray();
                return signature_bytes;
            } catch (Exception e) {
                Logger.Default().Fatal("[ConvertFromDerFormat]", e);
                throw;
            }
        }

        /// <summary>
        /// A value that is already as long as length, or longer, is returned unchanged rather than
        /// truncated.
        /// </summary>
        private static byte[] PadLeft(byte[] value, int length) {
            if (value.Length >= length) {
                return value;
            }

            var padded = new byte[length];
            Buffer.BlockCopy(value, 0, padded, length - value.Length, value.Length);
            return padded;
        }
    }
}
