using System.ComponentModel.DataAnnotations;

namespace K2_ServerAPI
{
    /// <summary>
    /// Represent the shared SSL URLs of K2
    /// </summary>
    public class K2URL
    {
        /// <summary>
        /// Get or set secured Web Service URL
        /// </summary>
        public string remotews { get; set; }
        /// <summary>
        /// Get or set secured REST API URL
        /// </summary>
        public string remoteapi { get; set; }
    }
}
