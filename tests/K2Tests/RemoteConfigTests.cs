/*
 * Drives the running API through K2Requests to register configurations, then reads the database
 * and the SMTP sink's log to confirm what was stored and mailed. The main test runs in order.
 * Update registers the configuration and answers the code, host and company identifiers; get
 * answers them back; verify accepts the request stamped with them; and the mail carrying the code
 * holds the EULA attachment. The concurrent test sends eight updates at once with one shared token
 * and expects each mail to carry the attachment exactly once.
 */
using Xunit;

namespace K2Tests
{
    public class RemoteConfigTests
    {
        [Fact]
        public void UpdateRegistersTheConfigurationThatGetAndVerifyAnswer()
        {
            string serial = K2Requests.NewSerial();
            // A company name with an apostrophe checks that the name is stored and answered back
            // unchanged.
            string request = K2Requests.Configuration(serial).Replace("Company0", "D'Amico");
            string token = K2Requests.Token();

            System.Xml.XmlElement updated = K2Requests.Post("updateconfiguration", request, token);
            string code = updated.GetAttribute("code");
            Assert.True(Guid.TryParse(code, out _));
            // The serial's row must now point at the new code, and exactly one configuration row
            // may carry that code.
            Assert.Equal(code, K2Requests.Scalar("SELECT [ConfigurationGUID] FROM [EB_Serials] WHERE [Serial]=@p0", serial));
            Assert.Equal(1L, Convert.ToInt64(K2Requests.Scalar("SELECT COUNT(*) FROM [EB_Configurations] WHERE [ConfigurationGUID]=@p0", code)));
            Assert.Equal(updated.GetAttribute("host"), K2Requests.Scalar("SELECT [HostGUID] FROM [EB_ConfigurationsHosts] WHERE [ConfigurationGUID]=@p0 AND [HostName]='HOST0'", code));
            Assert.Equal(updated.GetAttribute("company"), K2Requests.Scalar("SELECT [CompanyGUID] FROM [EB_ConfigurationsCompanies] WHERE [ConfigurationGUID]=@p0 AND [DBName]='DB0'", code));
            Assert.Equal("ada@customer.example", K2Requests.Scalar("SELECT [Value] FROM [EB_ConfigurationsInformations] WHERE [ConfigurationGUID]=@p0 AND [Name]='EMAIL'", code));

            // The registered company comes back, whatever the company the request names
            System.Xml.XmlElement got = K2Requests.Post("getconfiguration", K2Requests.Configuration(serial), token);
            Assert.Equal(code, got.GetAttribute("code"));
            // The XPath is written in double quotes, so the apostrophe in the company name needs
            // no escaping.
            Assert.NotNull(got.SelectSingleNode("Companies/Database[@company=\"D'Amico\"]"));

            // The client verifies its configuration by the code, host and company identifiers it received
            string verify = request.Replace("<Configuration>", "<Configuration ID=\"" + code + "\">").Replace("<Address ", "<Address ID=\"" + updated.GetAttribute("host") + "\" ")
                .Replace("<Database ", "<Database ID=\"" + updated.GetAttribute("company") + "\" ");
            Assert.Equal("True", K2Requests.Post("verifyconfiguration", verify, token).GetAttribute("Verified"));

            // The thanks mail reaches the customer through the SMTP sink, with the EULA from the vendor's site
            Assert.Contains("name=EULA_4DDons-IT.pdf", Mail(code));
        }

        [Fact]
        public void ConcurrentUpdatesEachMailTheirOwnEULA()
        {
            string token = K2Requests.Token();
            // WithDegreeOfParallelism(8) lets all eight updates run at the same time, each with a
            // fresh serial.
            string[] codes = Enumerable.Range(0, 8).AsParallel().WithDegreeOfParallelism(8).Select(i => K2Requests.Post("updateconfiguration", K2Requests.Configuration(K2Requests.NewSerial()), token).GetAttribute("code")).ToArray();
            foreach (string code in codes)
                Assert.Single(System.Text.RegularExpressions.Regex.Matches(Mail(code), "name=EULA_4DDons-IT.pdf"));
        }

        /// <summary>
        /// The mail that the SMTP sink received with the configuration code
        /// </summary>
        private static string Mail(string Code)
        {
            string sink = Path.Combine(Api.Root, ".run", "smtp.log");
            // Polls up to 50 times at 200 ms intervals, about ten seconds in all, because the mail
            // can reach the sink after the update has answered.
            for (int i = 0; i < 50 && !File.ReadAllText(sink).Contains(Code); i++)
                Thread.Sleep(200);
            string mails = File.ReadAllText(sink);
            Assert.Contains(Code, mails);
            // Cuts out the message from the last MESSAGE FOLLOWS before the code's first
            // occurrence up to the next END MESSAGE. This isolates each code's own mail even when
            // the log holds several.
            int start = mails.LastIndexOf("MESSAGE FOLLOWS", mails.IndexOf(Code));
            return mails.Substring(start, mails.IndexOf("END MESSAGE", start) - start);
        }
    }
}
