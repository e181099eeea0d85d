using System;
using System.ComponentModel.DataAnnotations;
using System.Data.SqlClient;

namespace K2_ServerAPI
{
    /// <summary>
    /// Represent the SQL configuration
    /// </summary>
    public class Sql
    {
        /// <summary>
        /// Gets or sets the SQL server address in format Name or IP:Port
        /// </summary>
        public string server { get; set; }

        /// <summary>
        /// Gets or sets the SQL database name configured
        /// </summary>
        public string database { get; set; }
        /// <summary>
        /// Gets or sets the login username configured
        /// </summary>
        public string login { get; set; }

        /// <summary>
        /// Gets or sets the login password configured
        /// </summary>
        public string password { get; set; }

        /// <summary>
        /// Gets or sets the command timeout value in seconds (default is 30)
        /// </summary>
        public int timeout { get; set; } = 30;

        /// <summary>
        /// Instantiate a new SQL connection with current configuration
        /// </summary>
        /// <returns>Returns new valid SqlConnection if parameters are valid otherwise null</returns>
        public SqlConnection NewSQLConnection()
        {
            // All four values are required; otherwise null is returned and callers must handle it.
            // The timeout is used as the connection timeout in seconds, for example 30.
            if (!String.IsNullOrWhiteSpace(server) && !String.IsNullOrWhiteSpace(database) && !String.IsNullOrWhiteSpace(login) && !String.IsNullOrWhiteSpace(password))
                return new SqlConnection("Data Source=" + server + ";Initial Catalog=" + database + ";Persist Security Info=True;User ID=" + login + ";Password=" + password + ";Connection Timeout=" + timeout.ToString());
            else
                return null;
        }
    }
}
