/*
 * Turns a SecureString into Base64-encoded AES ciphertext and back, using a key and IV fixed in
 * this class. Both directions handle the text as UTF-16 bytes, so Unprotect restores whatever
 * Protect produced.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;

using Common.Util;

using Logging;

namespace Common.Settings {
    public static class DataProtector {
        private const ushort BLOCK_SIZE = 128;
        /// <summary>
        /// The key and IV are static and the same for every call, so equal inputs always produce
        /// equal ciphertexts.
        /// </summary>
        private static readonly byte[] KEY = {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        private static readonly byte[] IV = {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        /// <summary>
        /// Throws for null input, while encryption errors are logged instead of thrown. For
        /// example, 10 characters become 20 UTF-16 bytes, which padding extends to 32 bytes of
        /// ciphertext and 44 Base64 characters.
        /// </summary>
        public static string Protect(SecureString input) {
            if (input == null) {
                throw new ArgumentNullException(nameof(input),
                    "DataProtector: You have to provide a valid SecureString instance.");
            }

            var plainText = input.ToPlainString();
            var byteArray = Encoding.Unicode.GetBytes(plainText);
            using var aesAlg = Aes.Create();

            aesAlg.BlockSize = BLOCK_SIZE;
            aesAlg.Key = KEY;
            aesAlg.IV = IV;

            var encryptor = aesAlg.CreateEncryptor();

            try {
                using var memStrInput = new MemoryStream();
                using var csOutput = new CryptoStream(memStrInput, encryptor, CryptoStreamMode.Write);
                csOutput.Write(byteArray, 0, byteArray.Length);
                // FlushFinalBlock writes the padded last block before the buffer is read; without
                // it the ciphertext would be incomplete.
                csOutput.FlushFinalBlock();
                return Convert.ToBase64String(memStrInput.ToArray());
            } catch (Exception e) {
                Logger.Default().Error("Error while encrypting data.", e);
                return Convert.ToBase64String(Array.Empty<byte>());
            }
        }

        /// <summary>
        /// Null is treated as empty input. Invalid Base64 throws before the try block is reached,
        /// while decryption errors are logged and produce an empty SecureString.
        /// </summary>
        public static SecureString Unprotect(string input) {
            if (input == null) {
                input = string.Empty;
            }

            var byteArray = Convert.FromBase64String(input);
            using var aesAlg = Aes.Create();

            aesAlg.Key = KEY;
            aesAlg.IV = IV;

            var decryptor = aesAlg.CreateDecryptor();

            try {
                using var memStrInput = new MemoryStream(byteArray);
                using var csInput = new CryptoStream(memStrInput, decryptor, CryptoStreamMode.Read);
                // Plaintext is never longer than its padded ciphertext, so a buffer of the
                // ciphertext's length is enough, and count gives the number of bytes actually
                // decrypted.
                var checkByteArray = new byte[byteArray.Length];
                var count = csInput.ReadAtLeast(checkByteArray, checkByteArray.Length, false);
                var secureString = new SecureString();
                var text = Encoding.Unicode.GetString(checkByteArray, 0, count);
                for (var pos = 0; pos < text.Length; ++pos) {
                    var letter = text[pos];
                    secureString.AppendChar(letter);
                }

                return secureString;
            } catch (Exception e) {
                Logger.Default().Error("Error while decrypting data.", e);
                return new SecureString();
            }
        }
    }
}
