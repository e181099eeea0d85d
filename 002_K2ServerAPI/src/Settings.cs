using System;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;

namespace K2_ServerAPI
{
    /// <summary>
    /// Represent the File configuration for application
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Gets or sets the SQL configuration
        /// </summary>
        public Sql sql { get; set; }

        /// <summary>
        /// Get or sets the eMail configuration
        /// </summary>
        public eMail email { get; set; }

        /// <summary>
        /// Gets or sets the request configuration
        /// </summary>
        public IEnumerable<Request> requests { get; set; }

        /// <summary>
        /// "Application data path", it is a Folder for user data that can be used for all application for data storage and sharing beetween products and users
        /// </summary>
        public string appdatapath { get; set; }

        /// <summary>
        /// Gets the correct request configuration based by Name and Verb
        /// </summary>
        /// <param name="name">Name of the mapping controller</param>
        /// <param name="verb">Verb of the request</param>
        /// <returns>Returns the first match otherwise null</returns>
        public Request Get(string name, string verb = "GET")
        {
            // A null requests list is treated as no configuration, and the method returns null.
            if (requests != null)
            {
                foreach (var request in requests)
                {
                    // Name and verb are both compared case-insensitively; only the first match
                    // counts, so later duplicates are ignored.
                    if (String.Compare(request.name, name, true) == 0 &&
                        String.Compare(request.verb, verb, true) == 0)
                        return request;
                }
            }
            return null;
        }
    }
}
