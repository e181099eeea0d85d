using System.ServiceModel;
using System.Xml.Linq;
using _belmeVia.K2.Server.K2ServerLocalConfig;
using _belmeVia.K2.Server.K2ServerRemoteConfig;
using K2Service;

namespace K2Example
{
    /// <summary>
    /// Calls K2_Server as a client does: gets a token, sends a configuration request encrypted with it and prints
    /// the decrypted answer, then prints the host that LocalConfig answers.
    /// Arguments: [request XML file] [K2_Server URL, http://127.0.0.1:8080 if missing]
    /// </summary>
    internal class Program
    {
        static void Main(string[] args)
        {
            string Request = args.Length > 0 ? File.ReadAllText(args[0]) :
                "<Configuration><User><Info name=\"EMAIL\" value=\"user@localhost\"/></User>" +
                "<Hosts><Address name=\"HOST\" IP=\"127.0.0.1\" MAC=\"000000000000\" DNSsuffix=\"\"/></Hosts>" +
                "<Companies><Database server=\"127.0.0.1\" name=\"COMPANY\" company=\"Example\"/></Companies>" +
                "<Modules><Module name=\"Example.Module\" serial=\"EXAMPLE-0001\"/></Modules></Configuration>";
            string Server = args.Length > 1 ? args[1] : "http://127.0.0.1:8080";
            BasicHttpBinding Binding = new BasicHttpBinding() { MaxReceivedMessageSize = int.MaxValue };

            // The token is the text of RemoteConfig.token; without its dashes it is the password of the request and of the answer
            RemoteConfigSoap Remote = new ChannelFactory<RemoteConfigSoap>(Binding, new EndpointAddress(Server + "/RemoteConfig.asmx")).CreateChannel();
            string Token = Remote.GetToken(new GetTokenRequest(new GetTokenRequestBody())).Body.GetTokenResult.Element("RemoteConfig.token").Value;
            Console.WriteLine("Token: " + Token);

            XElement Answer = Remote.GetConfiguration(new GetConfigurationRequest(new GetConfigurationRequestBody(Crypt.EncryptString(Request, Token.Replace("-", "")), Token))).Body.GetConfigurationResult;
            XElement Result = Answer.Element("RemoteConfig.getconfiguration");
            Console.WriteLine(Result != null && Result.Value != "" ? Crypt.DecryptString(Result.Value, Token.Replace("-", "")) : Answer.ToString());

            LocalConfigSoap Local = new ChannelFactory<LocalConfigSoap>(Binding, new EndpointAddress(Server + "/LocalConfig.asmx")).CreateChannel();
            Console.WriteLine(Local.GetHost(new GetHostRequest(new GetHostRequestBody())).Body.GetHostResult);
        }
    }
}
