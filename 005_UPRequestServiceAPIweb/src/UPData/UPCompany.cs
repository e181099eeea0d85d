using System.IO;
using System.Xml.Serialization;
using K2_ServerAPI;

namespace UPData
{
    /// <summary>
    /// Represent a company of the companies file (Companies.xml) of the UP_OnLine folder, which UP_OnLine and the
    /// request service read
    /// </summary>
    [XmlType("Company")]
    public class UPCompany
    {
        /// <summary>
        /// Gets or sets the name the web methods know the company by
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Gets or sets the subscription of the company on the ERP server
        /// </summary>
        public string subscription { get; set; }

        /// <summary>
        /// Gets or sets whether the company is served by M4GO
        /// </summary>
        public bool M4GO { get; set; }

        /// <summary>
        /// Gets or sets the company's SQL database
        /// </summary>
        public Sql sql { get; set; }

        /// <summary>
        /// Reads the companies file of the UP_OnLine folder
        /// </summary>
        /// <param name="UPOnLineFolder">UP_OnLine folder</param>
        /// <returns>Returns the companies; throws if the file is missing or not valid</returns>
        public static UPCompany[] Load(string UPOnLineFolder)
        {
            using (FileStream Stream = File.OpenRead(Path.Combine(UPOnLineFolder, "Companies.xml")))
                return (UPCompany[])new XmlSerializer(typeof(UPCompany[]), new XmlRootAttribute("Companies")).Deserialize(Stream);
        }
    }
}
