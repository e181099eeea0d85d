/*
 * Covers the RemoteConfig rules at three levels: K2Configuration.GetSerials called on hand-built
 * XML, the running API through K2Requests, and RemoteConfig controllers built with
 * Controllers.New. Refused updates must answer null, and the database is read back through
 * K2Requests.Scalar to confirm nothing was registered. The token tests depend on the controller
 * keeping tokens in a static m_cacheTokens dictionary keyed by caller address. One test reaches
 * that dictionary by reflection to back-date an expiry, so renaming the field or m_Expiry breaks
 * it.
 */
using System.Collections.Specialized;
using System.Net;
using System.Reflection;
using System.Web;
using System.Xml;
using K2_ServerAPI;
using K2_ServerAPI.Controllers;
using K2Service;
using Xunit;

namespace K2Tests
{
    public class RemoteConfigRulesTests
    {
        /// <summary>
        /// Wraps the fragments in the Configuration, User and Modules shape that GetSerials reads.
        /// UserInfo defaults to empty, so the User element is present but holds nothing. The second
        /// out value of GetSerials is discarded.
        /// </summary>
        private static bool GetSerials(string Modules, out List<string> Serials, out string WebSubscription, out bool NFS, string UserInfo = "")
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml("<Configuration><User>" + UserInfo + "</User><Modules>" + Modules + "</Modules></Configuration>");
            XmlNode configuration = document.DocumentElement;
            // GetSerials takes the node by ref, so it is passed through a local variable rather
            // than DocumentElement.
            return K2Configuration.GetSerials(ref configuration, out Serials, out _, out WebSubscription, out NFS);
        }

        [Fact]
        public void GetSerialsTakesTheModulesSerialsAndTheNotForSaleRules()
        {
            Assert.True(GetSerials("<Module name=\"ERP.Base\" serial=\"A\"/><Module name=\"ERP.Sales\" serial=\"B\"/>", out List<string> serials, out _, out bool nfs));
            Assert.Equal(new[] { "A", "B" }, serials);
            Assert.False(nfs);
            // A single module without a serial makes the whole call fail.
            Assert.False(GetSerials("<Module name=\"ERP.Base\" serial=\"A\"/><Module name=\"ERP.Sales\"/>", out _, out _, out _));

            // A not-for-sale module stands alone: its family's modules are dropped, any other module refuses the request
            Assert.True(GetSerials("<Module name=\"ResKit2C-Ent.NotForSale\" serial=\"N\"/><Module name=\"ResKit2C.Tools\" serial=\"T\"/><Module name=\"SellPlus.Orders\" serial=\"O\"/>", out serials, out _, out nfs));
            // Only the not-for-sale serial N remains, although two other modules are listed, and
            // the call still succeeds with NFS true.
            Assert.Equal(new[] { "N" }, serials);
            Assert.True(nfs);
            // Here the other module is ERP.Base and the call fails, yet NFS is still reported
            // true.
            Assert.False(GetSerials("<Module name=\"UPie-Pro.NotForSale\" serial=\"N\"/><Module name=\"ERP.Base\" serial=\"A\"/>", out _, out _, out nfs));
            Assert.True(nfs);

            // A subscription takes its fragments instead of serials
            Assert.True(GetSerials("<Fragment name=\"F1\"/><Fragment name=\"F2\"/>", out serials, out string subscription, out _, "<Info name=\"SUBSCRIPTIONKEY\" value=\"SUB-1\"/>"));
            Assert.Equal("SUB-1", subscription);
            // The fragment names fill the serial list in document order, and the SUBSCRIPTIONKEY
            // value becomes WebSubscription.
            Assert.Equal(new[] { "F1", "F2" }, serials);
        }

        [Fact]
        public void UpdateRefusesPastTheHostAndCompanyLimits()
        {
            string serial = K2Requests.NewSerial();
            string token = K2Requests.Token();
            // Both refused updates use the same serial and token, asking first for two hosts and
            // then for two companies.
            Assert.Null(K2Requests.Post("updateconfiguration", K2Requests.Configuration(serial, Hosts: 2), token));
            Assert.Null(K2Requests.Post("updateconfiguration", K2Requests.Configuration(serial, Companies: 2), token));
            // The ?? turns a missing row (null) into DBNull, so either outcome compares equal: the
            // serial must not end up bound to a configuration.
            Assert.Equal(DBNull.Value, K2Requests.Scalar("SELECT [ConfigurationGUID] FROM [EB_Serials] WHERE [Serial]=@p0", serial) ?? DBNull.Value);
        }

        [Fact]
        public void UpdateRefusesADisabledConfigurationThatGetReports()
        {
            string serial = K2Requests.NewSerial();
            string code = Guid.NewGuid().ToString().ToUpper();
            // Seeds a disabled configuration and binds the fresh serial to it before any request.
            // The GUID is upper-cased to match the code that getconfiguration must answer.
            K2Requests.Scalar("INSERT INTO [EB_Configurations] ([ConfigurationGUID], [NFS], [MaxHosts], [MaxCompanies], [MaxUsers], [IsDisabled], [DisableReason]) VALUES (@p0, '0', 5, 5, 5, '1', 'Unpaid')", code);
            K2Requests.Scalar("UPDATE [EB_Serials] SET [ConfigurationGUID]=@p0 WHERE [Serial]=@p1", code, serial);

            string token = K2Requests.Token();
            Assert.Null(K2Requests.Post("updateconfiguration", K2Requests.Configuration(serial), token));
            // Although update refuses, get still answers the code and carries the disable reason
            // in its disabled attribute.
            XmlElement answer = K2Requests.Post("getconfiguration", K2Requests.Configuration(serial), token);
            Assert.Equal(code, answer.GetAttribute("code"));
            Assert.Equal("Unpaid", answer.GetAttribute("disabled"));
        }

        [Fact]
        public void UnknownSerialsAndWrongTokensGetNoAnswer()
        {
            string token = K2Requests.Token();
            Assert.Null(K2Requests.Post("updateconfiguration", K2Requests.Configuration("S-UNKNOWN-" + Guid.NewGuid()), token));
            // An unknown serial on get answers an element with an empty code rather than null. A
            // token the server never issued answers null.
            Assert.Equal("", K2Requests.Post("getconfiguration", K2Requests.Configuration("S-UNKNOWN-" + Guid.NewGuid()), token).GetAttribute("code"));
            Assert.Null(K2Requests.Post("getconfiguration", K2Requests.Configuration(K2Requests.NewSerial()), Guid.NewGuid().ToString()));
        }

        [Fact]
        public void ConcurrentTokenRequestsEachGetAToken()
        {
            // Each of the server's own addresses is local and gets its own token, all at the same time
            RemoteConfig[] controllers = Enumerable.Range(0, 2000).Select(i =>
            {
                RemoteConfig controller = Controllers.New<RemoteConfig>(new Logged());
                controller.HttpContext.Connection.RemoteIpAddress = controller.HttpContext.Connection.LocalIpAddress = IPAddress.Parse("10.254." + (i / 200) + "." + (i % 200 + 1));
                return controller;
            }).ToArray();
            // Calls GetToken from many threads at once, so the shared token cache is filled
            // concurrently; each call must still return a non-empty token.
            Parallel.ForEach(controllers, controller => Assert.NotEqual("", controller.GetToken(null)));
        }

        [Fact]
        public void AMailWithBracesInItsBodySendsTwiceWithItsAttachment()
        {
            eMail mail = Controllers.Settings().email;
            // The attachment is added once, and both sends, whose bodies contain braces, must
            // succeed with it.
            mail.AddAttachment("<Configuration/>", "Cfg", null);
            Assert.True(mail.Send("ada@customer.example", "", "", "Configuration", "{\"code\": 1}", new Logged()).Result);
            Assert.True(mail.Send("ada@customer.example", "", "", "Configuration", "{\"code\": 1}", new Logged()).Result);
        }

        [Fact]
        public void AnExpiredTokenIsDroppedAndRefused()
        {
            RemoteConfig controller = Controllers.New<RemoteConfig>(new Logged());
            string token = controller.GetToken(null);
            // Reads the static token cache by reflection, and the test expects the token just
            // issued under the key 127.0.0.1.
            OrderedDictionary cache = (OrderedDictionary)typeof(RemoteConfig).GetField("m_cacheTokens", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            object cached = cache["127.0.0.1"];
            // Setting m_Expiry one second in the past makes the cached token expired without
            // waiting.
            cached.GetType().GetField("m_Expiry", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(cached, DateTime.Now.AddSeconds(-1));

            // The request is encrypted with the hyphen-free token and then URL-encoded before
            // being passed to UpdateConfiguration.
            string request = HttpUtility.UrlEncode(Crypt.EncryptString(K2Requests.Configuration(K2Requests.NewSerial()), token.Replace("-", "")));
            Assert.Null(K2Requests.Answer(controller.UpdateConfiguration(token, null, null, request), token));
            // The expired token must be dropped, so the next GetToken issues a different one.
            Assert.NotEqual(token, controller.GetToken(null));
        }
    }
}
