using System;

namespace K2Service
{
    /// <summary>
    /// Shared services of the K2 server products
    /// </summary>
    public static class K2ServiceManager
    {
        /// <summary>
        /// Passphrase of the product's encrypted configuration values
        /// </summary>
        private const string m_ConfigPassphrase = "K2Service.Configuration";

        /// <summary>
        /// Encrypts a configuration value
        /// </summary>
        /// <param name="Value">Plain value</param>
        /// <returns>Returns the encrypted value in Base64 format</returns>
        public static string EncryptConfigValue(string Value)
        {
            return Crypt.EncryptString(Value, m_ConfigPassphrase);
        }

        /// <summary>
        /// Decrypts a configuration value encrypted by EncryptConfigValue
        /// </summary>
        /// <param name="Value">Encrypted value in Base64 format</param>
        /// <returns>Returns the plain value</returns>
        public static string DecryptConfigValue(string Value)
        {
            return Crypt.DecryptString(Value, m_ConfigPassphrase);
        }
    }
}
