/*
 * Encrypts a password to Base64 AES ciphertext and decrypts it back. The key and IV come from the
 * configured passphrase and a fixed salt, so Decrypt reverses any Encrypt made under the same
 * setting.
 */
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace WorkShop_Services
{
    // Reversible encryption of the passwords stored in USERS.USERS_PASS: Login decrypts them.
    public static class PasswordHashing
    {
        static readonly byte[] salt = Encoding.ASCII.GetBytes("WorkShop_Services");
        // The key's passphrase is the site's setting PasswordKey (Web.config), so that each site can keep its own.
        static readonly string passphrase = ConfigurationManager.AppSettings["PasswordKey"];

        /// <summary>
        /// Each call builds a fresh AES instance. PBKDF2 with 1000 iterations yields one
        /// deterministic byte stream: its first 32 bytes become the key and the next 16 the IV.
        /// Equal plaintexts therefore give equal ciphertexts, and swapping the two reads would
        /// change both values.
        /// </summary>
        static SymmetricAlgorithm Cipher()
        {
            var aes = Aes.Create();
            var key = new Rfc2898DeriveBytes(passphrase, salt, 1000);
            aes.Key = key.GetBytes(32);
            aes.IV = key.GetBytes(16);
            return aes;
        }

        public static string Encrypt(string text)
        {
            using (var aes = Cipher())
            using (var enc = aes.CreateEncryptor())
            {
                // A null text is encrypted as the empty string.
                byte[] plain = Encoding.UTF8.GetBytes(text ?? "");
                return Convert.ToBase64String(enc.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        public static string Decrypt(string text)
        {
            using (var aes = Cipher())
            using (var dec = aes.CreateDecryptor())
            {
                // Surrounding whitespace is trimmed before Base64 decoding, so a null text fails
                // at Trim.
                byte[] cipher = Convert.FromBase64String(text.Trim());
                return Encoding.UTF8.GetString(dec.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }
    }
}
