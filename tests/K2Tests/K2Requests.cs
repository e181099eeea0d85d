/*
 * Talks to the RemoteConfig API the way a client does. Token fetches a token. Configuration builds
 * the XML request. Post encrypts the request with the token, sends it and passes the reply to
 * Answer, which decrypts it with the same token, so one token serves both directions. Database and
 * Scalar reach the K2 database on port 14330, so tests can seed rows, such as the free serial
 * NewSerial adds to EB_Serials, and check the results.
 */
using System.Data.SqlClient;
using System.Net.Http.Json;
using System.Web;
using System.Xml;
using K2Service;

namespace K2Tests
{
    /// <summary>
    /// Configuration requests as a client sends them to K2_ServerAPI's RemoteConfig, and the K2 database behind it
    /// </summary>
    internal static class K2Requests
    {
        internal static SqlConnection Database()
        {
            SqlConnection connection = new SqlConnection("Data Source=127.0.0.1,14330;Initial Catalog=K2;User ID=k2;Password=k2");
            connection.Open();
            return connection;
        }

        internal static object Scalar(string Sql, params object[] Values)
        {
            using SqlConnection connection = Database();
            using SqlCommand command = new SqlCommand(Sql, connection);
            // Values bind by position as @p0, @p1 and so on, with types inferred from the .NET
            // values; pass DBNull.Value rather than null for a SQL NULL.
            for (int i = 0; i < Values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, Values[i]);
            return command.ExecuteScalar();
        }

        /// <summary>
        /// A new serial, present in EB_Serials and free
        /// </summary>
        internal static string NewSerial()
        {
            string serial = "S-" + Guid.NewGuid().ToString("N").ToUpper();
            // ExecuteScalar returns null for an INSERT, so the call is made only for its side
            // effect.
            Scalar("INSERT INTO [EB_Serials] ([Serial], [TBModified], [TBModifiedID]) VALUES (@p0, @p1, -1)", serial, DateTime.Now);
            return serial;
        }

        /// <summary>
        /// The request document: user info, hosts, company databases and modules with their serials
        /// </summary>
        internal static string Configuration(string Serial, int Hosts = 1, int Companies = 1, string Modules = null)
        {
            string xml = "<Configuration><User><Info name=\"NAME\" value=\"Ada\"/><Info name=\"EMAIL\" value=\"ada@customer.example\"/></User><Hosts>";
            for (int i = 0; i < Hosts; i++)
                xml += "<Address name=\"HOST" + i + "\" MAC=\"00155D00000" + i + "\" M4host=\"\" M4instance=\"\" IP=\"10.0.0." + (i + 1) + "\" DNSsuffix=\"\" current=\"" + (i == 0) + "\"/>";
            xml += "</Hosts><Companies>";
            for (int i = 0; i < Companies; i++)
                xml += "<Database server=\"SQL1\" company=\"Company" + i + "\" name=\"DB" + i + "\" companyname=\"Company " + i + "\" taxidnumber=\"0123\" fiscalcode=\"F0\" current=\"" + (i == 0) + "\"/>";
            // A non-null Modules replaces the whole module list, so Serial then appears only if
            // the caller puts it there.
            return xml + "</Companies><Modules>" + (Modules ?? "<Module name=\"ERP.Base\" serial=\"" + Serial + "\"/>") + "</Modules></Configuration>";
        }

        internal static string Token()
        {
            return Api.Get("/api/RemoteConfig/token").Trim('"');
        }

        /// <summary>
        /// Posts the request encrypted with the token; returns the answer decrypted with it, or null when it is empty
        /// </summary>
        internal static XmlElement Post(string Action, string Request, string Token)
        {
            // The key is the token with its dashes removed. The URL-encoded ciphertext is sent as
            // a JSON string body, and the raw token goes in the query string.
            string encrypted = HttpUtility.UrlEncode(Crypt.EncryptString(Request, Token.Replace("-", "")));
            HttpResponseMessage response = Api.Client.PostAsync(Api.K2ServerAPI + "/api/RemoteConfig/" + Action + "?Token=" + Token, JsonContent.Create(encrypted)).Result;
            // The status code is not checked: whatever body comes back goes to Answer.
            return Answer(response.Content.ReadAsStringAsync().Result, Token);
        }

        internal static XmlElement Answer(string Response, string Token)
        {
            XmlDocument answer = new XmlDocument();
            answer.LoadXml(HttpUtility.UrlDecode(Response));
            // The reply is XML whose root text holds the ciphertext; empty text means there is no
            // answer.
            if (answer.DocumentElement.InnerText == "")
                return null;
            XmlDocument request = new XmlDocument();
            request.LoadXml(Crypt.DecryptString(answer.DocumentElement.InnerText, Token.Replace("-", "")));
            return request.DocumentElement;
        }
    }
}
