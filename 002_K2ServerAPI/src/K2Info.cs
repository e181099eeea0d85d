using System.ComponentModel.DataAnnotations;

namespace K2_ServerAPI
{
    /// <summary>
    /// Represent a K2 information for product/module
    /// </summary>
    public class K2Info
    {
        /// <summary>
        /// Get or set product/module name
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Get or set product/module version
        /// </summary>
        public string value { get; set; }
    }
}
