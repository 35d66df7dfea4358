/*
 * Builds a SHA-256 hash over a sequence of text lines and turns the result into an encrypted
 * string. Lines go into AddToHash one at a time. GetHashAndReset finishes the hash and clears the
 * running state so it can be reused. ProtectHash produces the text that exporters write and
 * importers compare.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Visualization.App.Model.Common.ImportExport.Checksum
{
    class Checksum : IDisposable
    {
        readonly IncrementalHash _IncrementalHash = IncrementalHash.CreateHash(ChecksummingDefinitions.HashAlgorithmName);

        public void AddToHash(in string input)
        {
            // Blank or null lines add nothing, so they never change the checksum.
            if (String.IsNullOrWhiteSpace(input))
            {
                return;
            }

            // Spaces, CR and LF are removed and lines are joined with no separator, so "a; b"
            // followed by "c" hashes the same as "a;bc".
            var modifiedString = input.Replace(" ", string.Empty, StringComparison.Ordinal)
                .Replace("\r", string.Empty, StringComparison.Ordinal)
                .Replace("\n", string.Empty, StringComparison.Ordinal);

            _IncrementalHash.AppendData(
                System.Text.Encoding.UTF8.GetBytes(modifiedString));
        }

        public byte[] GetHashAndReset()
        {
            return _IncrementalHash.GetHashAndReset();
        }

        public static string ProtectHash(byte[] hash)
        {
            var hashString = Encoding.UTF8.GetString(hash);
            return global::Common.Util.AesOperation.EncryptString("CHECKSUM_KEY_PLACEHOLDER",
                hashString,
                new byte[]
                {
                    0x00,
                    0x00,
                    0x00,
                    0x00,
                    0x00,
                    0x00,
                    0x00,
                    0x00,
                    0x00,
                    0x00,
                    0x00,
                    0x00,
                    0x00,
                    0x00,
                    0x00,
                    0x00
                });
        }

        public void Dispose()
        {
            _IncrementalHash.Dispose();
        }
    }
}
