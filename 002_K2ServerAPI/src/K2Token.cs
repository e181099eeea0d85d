using System;

namespace K2_ServerAPI
{
    /// <summary>
    /// Represent the basic information of a token for user access
    /// </summary>
    internal class K2Token
    {
        /// <summary>
        /// Random unique identier as string.
        /// </summary>
        private Guid m_Token = Guid.NewGuid();

        /// <summary>
        /// Get the token creation date and time.
        /// </summary>
        private DateTime m_Creation = DateTime.Now;

        /// <summary>
        /// Get the token expiry date and time (by default 30 minutes in the future).
        /// </summary>
        private DateTime m_Expiry = DateTime.Now.AddMinutes(30);

        /// <summary>
        /// Gets the string token
        /// </summary>
        public string Token => m_Token.ToString();

        /// <summary>
        /// Gets the token creation date and time.
        /// </summary>
        internal DateTime Creation => m_Creation;

        /// <summary>
        /// Gets the token expiry date and time.
        /// </summary>
        public DateTime Expiry => m_Expiry;
    }
}
