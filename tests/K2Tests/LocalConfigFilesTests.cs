/*
 * Calls the LocalConfig controller directly through Controllers.New, passing a Logged sink so each
 * test can count the messages recorded. One test instead goes through the running API with
 * Api.Get. The file tests write their XML inputs into AppContext.BaseDirectory, where the
 * controller is expected to find them. They check the parsed answers, and the null answers when a
 * file is missing, lies outside that folder, or the remote XML can't be fetched. The proxy test
 * swaps the process-wide HttpClient.DefaultProxy and restores it in finally, so later requests
 * don't go to a stopped listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using K2_ServerAPI.Controllers;
using Xunit;

namespace K2Tests
{
    public class LocalConfigFilesTests
    {
        [Fact]
        public void UserAndModulesAnswerTheAppDataFiles()
        {
            Logged logged = new Logged();
            LocalConfig controller = Controllers.New<LocalConfig>(logged);
            string userInfo = Path.Combine(AppContext.BaseDirectory, "UserInfo.config");
            // The Empty element has no value and must be absent from the answer. The remaining
            // names and values must come back upper-cased.
            File.WriteAllText(userInfo, "<UserInfo><Name>Ada</Name><ProductHashCode>H</ProductHashCode><Country>it</Country><Empty/></UserInfo>");
            // The licence file name is the product name plus .Licensed.config. The module's two
            // Serial elements must become two modules that share the module's name and producer.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "TestApp.Licensed.config"),
                "<Licensed><Product name=\"TestApp\" release=\"2.1\"><SalesModule name=\"Base\" producer=\"P\"><Serial>S1</Serial><Serial>S2</Serial></SalesModule></Product></Licensed>");

            Assert.Equal(new[] { "NAME=ADA", "COUNTRY=IT" }, controller.GetUser(null).Select(i => i.name + "=" + i.value));
            var product = controller.GetModules("TestApp", null);
            Assert.Equal("2.1", product.release);
            Assert.Equal(new[] { "Base/P/S1", "Base/P/S2" }, product.modules.Select(m => m.name + "/" + m.producer + "/" + m.serial));

            // Without the files the answers are empty, and the missing licence is logged
            File.Delete(userInfo);
            // With UserInfo.config deleted, GetUser must answer null, and a product whose licence
            // file doesn't exist must also answer null.
            Assert.Null(controller.GetUser(null));
            Assert.Null(controller.GetModules("NorsaTra", null));
            // Exactly two messages with the licence prefix are expected across all the calls made
            // on this controller.
            Assert.Equal(2, logged.Messages.Count(m => m.StartsWith("License not found. Check installation.")));
        }

        [Fact]
        public void ModulesRefusesAFileOutsideTheAppDataFolder()
        {
            // The file is written one folder above the base directory, so the product name
            // ../Outside would reach it if the path were taken as given. The test expects null
            // instead.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "..", "Outside.Licensed.config"),
                "<Licensed><Product name=\"Outside\"/></Licensed>");
            Assert.Null(Controllers.New<LocalConfig>(new Logged()).GetModules("../Outside", null));
        }

        [Fact]
        public void ConfigurationAnswersTheRemoteXmlURLs()
        {
            using JsonDocument urls = JsonDocument.Parse(Api.Get("/api/LocalConfig/configuration"));
            Assert.Equal("http://127.0.0.1:8080/RemoteConfig.asmx", urls.RootElement.GetProperty("remotews").GetString());
            Assert.Equal("http://127.0.0.1:5080/api/RemoteConfig", urls.RootElement.GetProperty("remoteapi").GetString());
        }

        [Fact]
        public void ConfigurationIsEmptyForAnUnreachableOrMalformedRemoteXml()
        {
            // A proxy that answers every request with a document that is not XML, then none at all
            TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            // Binding to port 0 lets the system pick a free port, which is then read back from the
            // bound endpoint.
            int port = ((IPEndPoint)proxy.LocalEndpoint).Port;
            Task answer = Task.Run(() =>
            {
                using TcpClient client = proxy.AcceptTcpClient();
                NetworkStream stream = client.GetStream();
                // Reads and discards the request, then answers with a Content-Length of 12, which
                // matches the 12-character truncated body. The client thus gets a complete HTTP
                // answer whose body is not well-formed XML.
                stream.Read(new byte[4096], 0, 4096);
                byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/xml\r\nContent-Length: 12\r\nConnection: close\r\n\r\n<Config Remo");
                stream.Write(response, 0, response.Length);
            });
            IWebProxy previous = HttpClient.DefaultProxy;
            try
            {
                // Routes every HttpClient that has no proxy of its own through the listener. The
                // first GetConfiguration gets the malformed body; once the listener has stopped,
                // the second finds nothing listening.
                HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + port);
                Logged logged = new Logged();
                Assert.Null(Controllers.New<LocalConfig>(logged).GetConfiguration(null));
                // Waiting for the answer task before stopping ensures the first request was served
                // before the listener closes.
                answer.Wait();
                proxy.Stop();
                Assert.Null(Controllers.New<LocalConfig>(logged).GetConfiguration(null));
                // Each of the two failures must log one message besides the request lines that
                // start with GET.
                Assert.Equal(2, logged.Messages.Count(m => !m.StartsWith("GET ")));
            }
            finally
            {
                HttpClient.DefaultProxy = previous;
            }
        }

        [Fact]
        public void CheckEscapeRefusesWrongTokensAndPastDates()
        {
            LocalConfig controller = Controllers.New<LocalConfig>(new Logged());
            string configuration = Guid.NewGuid().ToString();
            string host = Guid.NewGuid().ToString();
            DateTime next = DateTime.Today.AddDays(10);
            // Each call changes one input from a base of a ten-digit number, a date ten days ahead
            // and a wrong token. The variants are a non-digit, a nine-digit number and a date two
            // days past, and all must answer false.
            Assert.False(controller.CheckEscape(configuration, host, "1234567890", next, "WRONG1234", null));
            Assert.False(controller.CheckEscape(configuration, host, "12345A7890", next, "WRONG1234", null));
            Assert.False(controller.CheckEscape(configuration, host, "123456789", next, "WRONG1234", null));
            Assert.False(controller.CheckEscape(configuration, host, "1234567890", DateTime.Today.AddDays(-2), "WRONG1234", null));
        }
    }
}
