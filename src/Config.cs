using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace Encore.Utilities
{
    /// <summary>
    /// Reads the appSettings of the application's config file.
    /// </summary>
    public static class Config
    {
        private const int _keyIterations = 10000;

        /// <summary>
        /// A missing key gives an empty string.
        /// </summary>
        public static string GetString(string key)
        {
            return ConfigurationManager.AppSettings[key] ?? String.Empty;
        }

        public static int GetInt(string key, int defaultValue)
        {
            int value;
            return Int32.TryParse(GetString(key), out value) ? value : defaultValue;
        }

        /// <summary>
        /// Decrypts a value written by "openssl enc -aes-256-cbc -pbkdf2 -a -pass pass:KEY", KEY being
        /// the setting EncryptionKey: base64 of "Salted__", an 8-byte salt and the ciphertext.
        /// </summary>
        public static string DecryptString(string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return String.Empty;
            }

            byte[] data = Convert.FromBase64String(value);
            byte[] salt = data[8..16];
            byte[] keyAndIV = Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(GetString("EncryptionKey")), salt, _keyIterations, HashAlgorithmName.SHA256, 48);
            using (Aes aes = Aes.Create())
            {
                aes.Key = keyAndIV[0..32];
                return Encoding.UTF8.GetString(aes.DecryptCbc(data[16..], keyAndIV[32..48]));
            }
        }
    }
}
