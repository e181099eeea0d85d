using System.ComponentModel.DataAnnotations;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Collections.Generic;

namespace K2_ServerAPI
{
    /// <summary>
    /// Represent a K2 information for host/computer
    /// </summary>
    public class K2Host
    {
        /// <summary>
        /// Get or set current host name used by K2
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Get or set current host IP used by K2
        /// </summary>
        public IEnumerable<K2HostIP> ips { get; set; }
    }

    /// <summary>
    /// Represent a K2 information for host IP
    /// </summary>
    public class K2HostIP
    {
        /// <summary>
        /// Get or set current host Physical Address used by K2
        /// </summary>
        public string mac { get; set; }
        /// <summary>
        /// Get or set current host DNS Domain Name used by K2
        /// </summary>
        public string dnssuffix { get; set; }
        /// <summary>
        /// Get or set current host IP Address used by K2
        /// </summary>
        public string address { get; set; }
    }
}
