/*
 * Encrypts strings with AES in CBC mode with PKCS7 padding and packs everything into one Base64
 * string, then reverses it. EncryptString joins a length byte, the IV and the cipher bytes from
 * EncryptStringToBytes. DecryptString splits that layout apart again and passes the pieces to
 * DecryptStringFromBytes, using the same key string.
 */
namespace Common.Util {
    using System;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;



    public static class AesOperation {
        public static string EncryptString(string key, string plainText, byte[]? iv = null) {
            // With no IV given, a new Aes instance supplies a random one. It is copied out before
            // that instance is disposed.
            if (iv == null) {
                using Aes ivAlg = Aes.Create();
                iv = new byte[ivAlg.IV.Length];
                ivAlg.IV.CopyTo(iv, 0);
            }
            // The key's UTF-8 bytes are the raw AES key, so the string must encode to 16, 24 or 32
            // bytes, or setting Aes.Key throws.
            var keyBytes = Encoding.UTF8.GetBytes(key);
            var cipherTextBytes = EncryptStringToBytes(plainText, keyBytes, iv);
            // For a 16-byte IV and "hello", padding gives one 16-byte block, so 1 + 16 + 16 = 33
            // bytes become 44 Base64 characters.
            var combinedBytes = new byte[cipherTextBytes.Length + iv.Length + 1];
            combinedBytes[0] = Convert.ToByte(iv.Length);
            iv.CopyTo(combinedBytes, 1);
            cipherTextBytes.CopyTo(combinedBytes, 1 + iv.Length);
            return Convert.ToBase64String(combinedBytes);
        }



        public static string DecryptString(string key, string cipherText) {
            var combinedBytes = Convert.FromBase64String(cipherText);
            var keyBytes = Encoding.UTF8.GetBytes(key);
            // The first byte tells how many IV bytes follow. Everything after them is cipher text.
            var ivLength = combinedBytes[0];
            var iv = combinedBytes.Skip(1).Take(ivLength).ToArray();
            var cipherTextBytes = combinedBytes.Skip(1 + ivLength).ToArray();
            return DecryptStringFromBytes(cipherTextBytes, keyBytes, iv);
        }



        public static byte[] EncryptStringToBytes(string plainText, byte[] key, byte[] iv) {
            // Empty input also throws ArgumentNullException, so an empty string cannot be
            // encrypted.
            if (plainText == null || plainText.Length <= 0) {
                throw new ArgumentNullException(nameof(plainText));
            }

            if (key == null || key.Length == 0) {
                throw new ArgumentNullException(nameof(key));
            }

            if (iv == null || iv.Length == 0) {
                throw new ArgumentNullException(nameof(iv));
            }

            using Aes aesAlg = Aes.Create();
            aesAlg.Key = key;
            aesAlg.IV = iv;
            aesAlg.Mode = CipherMode.CBC;
            aesAlg.Padding = PaddingMode.PKCS7;

            using var encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);
            using var msEncrypt = new MemoryStream();
            using var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write);
            // The writer must be disposed before ToArray, because closing it writes the final
            // padded block. Without that the output would be cut short.
            using (var swEncrypt = new StreamWriter(csEncrypt)) { 
                swEncrypt.Write(plainText);
            }
            return msEncrypt.ToArray();
        }



        private static string DecryptStringFromBytes(byte[] cipherText, byte[] key, byte[] iv) {
            if (cipherText == null || cipherText.Length == 0) {
                throw new ArgumentNullException(nameof(cipherText));
            }

            if (key == null || key.Length == 0) {
                throw new ArgumentNullException(nameof(key));
            }

            if (iv == null || iv.Length == 0) {
                throw new ArgumentNullException(nameof(iv));
            }

            using Aes aesAlg = Aes.Create();
            aesAlg.Key = key;
            aesAlg.IV = iv;
            aesAlg.Mode = CipherMode.CBC;
            aesAlg.Padding = PaddingMode.PKCS7;

            using var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);
            using var msDecrypt = new MemoryStream(cipherText);
            using var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read);
            using var srDecrypt = new StreamReader(csDecrypt);
            return srDecrypt.ReadToEnd();
        }
    }
}
