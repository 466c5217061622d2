namespace TorlevikCryptorEngine
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// AES with a key made from SecurityKey: its SHA-256 hash, or with useHashing false its bytes
    /// padded or cut to 32. Text in, Base64 out.
    /// </summary>
    public static class CryptorEngine
    {
        public static string SecurityKey = "";

        public static string Encrypt(string text, bool useHashing)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            using (Aes aes = CreateAes(useHashing))
            using (ICryptoTransform transform = aes.CreateEncryptor())
            {
                return Convert.ToBase64String(transform.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        /// <summary>
        /// Throws a CryptographicException when the text was not encrypted with this key.
        /// </summary>
        public static string Decrypt(string text, bool useHashing)
        {
            byte[] bytes = Convert.FromBase64String(text);
            using (Aes aes = CreateAes(useHashing))
            using (ICryptoTransform transform = aes.CreateDecryptor())
            {
                return Encoding.UTF8.GetString(transform.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        private static Aes CreateAes(bool useHashing)
        {
            if (string.IsNullOrEmpty(SecurityKey))
            {
                throw new CryptographicException("SecurityKey is empty.");
            }
            byte[] key = Encoding.UTF8.GetBytes(SecurityKey);
            if (useHashing)
            {
                using (SHA256 sha = SHA256.Create())
                {
                    key = sha.ComputeHash(key);
                }
            }
            Array.Resize(ref key, 32);
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = key;
            aes.IV = new byte[16];
            return aes;
        }
    }
}
