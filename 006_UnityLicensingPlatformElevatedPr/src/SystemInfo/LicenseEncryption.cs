using System;
using System.Security.Cryptography;
using System.Text;

namespace Unity.Licensing.Platform.SystemInfo
{
    /// <summary>
    /// AES encryption of short texts (license timestamps) bound to a key and a machine id.
    /// The AES key is SHA-256 of the key text, the IV the first 16 bytes of SHA-256 of the
    /// machine id; the cipher text is Base64.
    /// </summary>
    public static class LicenseEncryption
    {
        public static string Encrypt(string plainText, string key, string iv)
        {
            using var aes = CreateAes(key, iv);
            var plainBytes = Encoding.UTF8.GetBytes(plainText ?? string.Empty);
            var cipherBytes = aes.EncryptCbc(plainBytes, aes.IV, PaddingMode.PKCS7);
            return Convert.ToBase64String(cipherBytes);
        }

        /// <summary>
        /// Returns null when the text is not a cipher text made with this key and machine id.
        /// </summary>
        public static string Decrypt(string cipherText, string key, string iv)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                return null;
            }

            try
            {
                using var aes = CreateAes(key, iv);
                var cipherBytes = Convert.FromBase64String(cipherText);
                var plainBytes = aes.DecryptCbc(cipherBytes, aes.IV, PaddingMode.PKCS7);
                return Encoding.UTF8.GetString(plainBytes);
            }
            catch (FormatException)
            {
                return null;
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        static Aes CreateAes(string key, string iv)
        {
            var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key ?? string.Empty));
            aes.IV = SHA256.HashData(Encoding.UTF8.GetBytes(iv ?? string.Empty)).AsSpan(0, 16).ToArray();
            return aes;
        }
    }
}
