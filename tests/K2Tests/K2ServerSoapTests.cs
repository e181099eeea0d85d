/*
 * Exercises the K2_Server SOAP services end to end through client channels built against a base
 * URL read from an environment variable. Every answer passes through Answer, which checks for the
 * K2_Server root, no Error element and the element named by the action. Decrypted then reads that
 * element's text as ciphertext, keyed by the token with its hyphens removed. The remote test must
 * get a token first, because update, get and verify each take a request encrypted with it plus the
 * token itself. The code the update returns then drives the get and verify steps.
 */
using System.Net;
using System.ServiceModel;
using System.Xml.Linq;
using _belmeVia.K2.Server.K2ServerLocalConfig;
using _belmeVia.K2.Server.K2ServerRemoteConfig;
using K2Service;
using Xunit;

namespace K2Tests
{
    /// <summary>
    /// K2_Server's SOAP operations through 001's contracts, against the hosted 003 and the running K2_ServerAPI
    /// </summary>
    public class K2ServerSoapTests
    {
        /// <summary>
        /// Falls back to the loopback address on port 8080 when K2SERVER_URL is unset. The value is
        /// read once per process, so changing the variable during a run has no effect.
        /// </summary>
        private static readonly string K2Server = Environment.GetEnvironmentVariable("K2SERVER_URL") ?? "http://127.0.0.1:8080";

        private static T Channel<T>(string Service)
        {
            // Each call builds a new ChannelFactory and channel, and the service name becomes an
            // .asmx file under the base URL (RemoteConfig gives base + "/RemoteConfig.asmx").
            // MaxReceivedMessageSize is raised to int.MaxValue so that large answers are not
            // rejected by the binding's default size limit.
            return new ChannelFactory<T>(new BasicHttpBinding() { MaxReceivedMessageSize = int.MaxValue }, new EndpointAddress(K2Server + "/" + Service + ".asmx")).CreateChannel();
        }

        // The answer of one action: K2_Server's document holds its element and no error
        private static XElement Answer(XElement Response, string Action)
        {
            Assert.Equal("K2_Server", Response.Name.LocalName);
            Assert.Null(Response.Element("Error"));
            XElement Result = Response.Element(Action);
            Assert.NotNull(Result);
            return Result;
        }

        // The document of an answer, decrypted with the token
        private static XElement Decrypted(XElement Result, string Token)
        {
            // Stripping the hyphens gives the same password the tests encrypt their requests with.
            // Without it, decryption would use a different key from the one the server used.
            return XElement.Parse(Crypt.DecryptString(Result.Value, Token.Replace("-", "")));
        }

        [Fact]
        public void RemoteConfigRegistersAConfigurationEncryptedWithTheToken()
        {
            RemoteConfigSoap Remote = Channel<RemoteConfigSoap>("RemoteConfig");
            // The token's text goes unchanged into each request as the token argument, while its
            // hyphen-free form is the encryption password.
            string Token = Answer(Remote.GetToken(new GetTokenRequest(new GetTokenRequestBody())).Body.GetTokenResult, "RemoteConfig.token").Value;
            string Request = K2Requests.Configuration(K2Requests.NewSerial());
            string Password = Token.Replace("-", "");

            XElement Updated = Decrypted(Answer(Remote.UpdateConfiguration(new UpdateConfigurationRequest(new UpdateConfigurationRequestBody(Crypt.EncryptString(Request, Password), Token))).Body.UpdateConfigurationResult, "RemoteConfig.updateconfiguration"), Token);
            string Code = (string)Updated.Attribute("code");
            Assert.True(Guid.TryParse(Code, out _));
            Assert.Equal(Code, (string)Decrypted(Answer(Remote.GetConfiguration(new GetConfigurationRequest(new GetConfigurationRequestBody(Crypt.EncryptString(Request, Password), Token))).Body.GetConfigurationResult, "RemoteConfig.getconfiguration"), Token).Attribute("code"));

            // Builds the verification request by stamping the identifiers the update returned into
            // the original request: the code on Configuration, the host identifier on Address and
            // the company identifier on Database. Replace acts on every occurrence, so every
            // Address and Database tag gets the same ID.
            string Verify = Request.Replace("<Configuration>", "<Configuration ID=\"" + Code + "\">").Replace("<Address ", "<Address ID=\"" + (string)Updated.Attribute("host") + "\" ")
                .Replace("<Database ", "<Database ID=\"" + (string)Updated.Attribute("company") + "\" ");
            Assert.Equal("True", (string)Decrypted(Answer(Remote.VerifyConfiguration(new VerifyConfigurationRequest(new VerifyConfigurationRequestBody(Crypt.EncryptString(Verify, Password), Token))).Body.VerifyConfigurationResult, "RemoteConfig.verifyconfiguration"), Token).Attribute("Verified"));
        }

        [Fact]
        public void LocalConfigAnswersTheHostAndRefusesAWrongEscape()
        {
            LocalConfigSoap Local = Channel<LocalConfigSoap>("LocalConfig");
            // The expected name is upper-cased, so the service must answer the host name in upper
            // case.
            Assert.Equal(Dns.GetHostName().ToUpper(), Answer(Local.GetHost(new GetHostRequest(new GetHostRequestBody())).Body.GetHostResult, "LocalConfig.host").Element("name").Value);
            Answer(Local.GetUserInfo(new GetUserInfoRequest(new GetUserInfoRequestBody())).Body.GetUserInfoResult, "LocalConfig.user");
            Answer(Local.GetModules(new GetModulesRequest(new GetModulesRequestBody("NorsaTra"))).Body.GetModulesResult, "LocalConfig.modules");
            Answer(Local.GetWSConfiguration(new GetWSConfigurationRequest(new GetWSConfigurationRequestBody())).Body.GetWSConfigurationResult, "LocalConfig.configuration");
            Answer(Local.EnumUsers(new EnumUsersRequest(new EnumUsersRequestBody())).Body.EnumUsersResult, "LocalConfig.locks");
            // An escape check with random configuration and host identifiers and a wrong final
            // argument must answer the text false, not an Error element.
            Assert.Equal("false", Answer(Local.IsValidEscapeToken(new IsValidEscapeTokenRequest(new IsValidEscapeTokenRequestBody(Guid.NewGuid().ToString(), Guid.NewGuid().ToString(),
                "0123456789", DateTime.Today.AddDays(7), "WRONG"))).Body.IsValidEscapeTokenResult, "LocalConfig.checkescape").Value);
        }
    }
}
