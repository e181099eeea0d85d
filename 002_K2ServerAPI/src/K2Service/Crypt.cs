using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace K2Service
{
    /// <summary>
    /// Symmetric string encryption (AES) with key and IV derived from a password
    /// </summary>
    public static class Crypt
    {
        private static readonly byte[] m_Salt = Encoding.UTF8.GetBytes("K2Service.Crypt");

        /// <summary>
        /// Derives the AES key and IV from the password, so a password always gives the same encryption
        /// </summary>
        private static Aes NewAes(string Password)
        {
            Aes aes = Aes.Create();
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(Password ?? string.Empty, m_Salt, 1000, HashAlgorithmName.SHA256))
            {
                aes.Key = derive.GetBytes(32);
                aes.IV = derive.GetBytes(16);
            }
            return aes;
        }

        /// <summary>
        /// Encrypts the text with the password
        /// </summary>
        /// <param name="Text">Plain text</param>
        /// <param name="Password">Password</param>
        /// <returns>Returns the encrypted text in Base64 format</returns>
        public static string EncryptString(string Text, string Password)
        {
            using (Aes aes = NewAes(Password))
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] plain = Encoding.UTF8.GetBytes(Text ?? string.Empty);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        /// <summary>
        /// Decrypts the Base64 text encrypted with the same password
        /// </summary>
        /// <param name="Text">Encrypted text in Base64 format</param>
        /// <param name="Password">Password</param>
        /// <returns>Returns the plain text; throws if the text or the password is wrong</returns>
        public static string DecryptString(string Text, string Password)
        {
            using (Aes aes = NewAes(Password))
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                byte[] cipher = Convert.FromBase64String(Text);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }
    }
}
