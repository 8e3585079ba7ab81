using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Pelvitix.Util
{
    /// <summary>
    /// Reversible, deterministic encryption of short texts (the settings' mail and SQL passwords,
    /// licence data). The same text always gives the same result.
    /// </summary>
    public static class Cryptography
    {
        private const string KeyPhrase = "Pelvitix.Util.Cryptography";

        private static SymmetricAlgorithm CreateAlgorithm()
        {
            Aes aes = Aes.Create();
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(KeyPhrase));
                aes.Key = hash;
                byte[] iv = new byte[16];
                Array.Copy(hash, 8, iv, 0, iv.Length);
                aes.IV = iv;
            }
            return aes;
        }

        /// <summary>
        /// Returns the Base64 text of the encrypted UTF-8 bytes; null stays null.
        /// </summary>
        public static string Encrypt(string plain)
        {
            if (plain == null)
            {
                return null;
            }
            using (SymmetricAlgorithm alg = CreateAlgorithm())
            using (ICryptoTransform enc = alg.CreateEncryptor())
            {
                byte[] data = Encoding.UTF8.GetBytes(plain);
                return Convert.ToBase64String(enc.TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>
        /// Reverses Encrypt. Returns null for null or for input that is not an encrypted text.
        /// </summary>
        public static string Decrypt(string encrypted)
        {
            if (encrypted == null)
            {
                return null;
            }
            try
            {
                using (SymmetricAlgorithm alg = CreateAlgorithm())
                using (ICryptoTransform dec = alg.CreateDecryptor())
                {
                    byte[] data = Convert.FromBase64String(encrypted);
                    return new UTF8Encoding(false, true).GetString(dec.TransformFinalBlock(data, 0, data.Length));
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
