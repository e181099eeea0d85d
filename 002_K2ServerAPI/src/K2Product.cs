using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using K2Service;

namespace K2_ServerAPI
{
    /// <summary>
    /// Represent a K2 product.
    /// </summary>
    public class K2Product
    {
        /// <summary>
        /// Get or set the name.
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Get or set the version for activation.
        /// </summary>
        public string activationversion { get; set; }

        /// <summary>
        /// Get or set the complete name.
        /// </summary>
        public string completename { get; set; }

        /// <summary>
        /// Get or set the release cycle.
        /// </summary>
        public string release { get; set; }

        /// <summary>
        /// Get or set the module list
        /// </summary>
        public IEnumerable<K2Module> modules { get; set; }
    }

    /// <summary>
    /// Represent a K2 product's module.
    /// </summary>
    public class K2Module
    {
        /// <summary>
        /// Get or set the name.
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Get or set the producer, can be different from the product or other module.
        /// </summary>
        public string producer { get; set; }

        /// <summary>
        /// Get or set the serial.
        /// </summary>
        public string serial { get; set; }
    }
}
