/*
 * Calls the running API's LocalConfig endpoints over HTTP through Api.Get and checks the JSON or
 * plain text they answer. The lock test uses an app name made unique with a GUID, so seats left by
 * earlier runs can't interfere. Its steps depend on order: the first lock takes the only seat, the
 * second is refused, the locks list shows only the first user, and unlocking that user lets the
 * second in.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace K2Tests
{
    public class LocalConfigTests
    {
        [Fact]
        public void HostAnswersNameAndIPv4Addresses()
        {
            using JsonDocument host = JsonDocument.Parse(Api.Get("/api/LocalConfig/host"));
            Assert.Equal(Dns.GetHostName().ToUpper(), host.RootElement.GetProperty("name").GetString());
            // Every listed address must parse as IPv4; an empty list also passes.
            foreach (JsonElement ip in host.RootElement.GetProperty("ips").EnumerateArray())
                Assert.Equal(System.Net.Sockets.AddressFamily.InterNetwork, IPAddress.Parse(ip.GetProperty("address").GetString()).AddressFamily);
        }

        [Fact]
        public void LockGivesTheSeatsAndUnlockFreesThem()
        {
            string app = "App" + Guid.NewGuid().ToString("N");
            Assert.Equal("true", Api.Get("/api/LocalConfig/lock?User=first&App=" + app + "&MaxUsers=1"));
            Assert.Equal("false", Api.Get("/api/LocalConfig/lock?User=second&App=" + app + "&MaxUsers=1"));

            using (JsonDocument locks = JsonDocument.Parse(Api.Get("/api/LocalConfig/locks")))
            {
                JsonElement locked = locks.RootElement.EnumerateArray().Single(a => a.GetProperty("name").GetString() == app);
                Assert.Equal(new[] { "first" }, locked.GetProperty("users").EnumerateArray().Select(u => u.GetProperty("name").GetString()));
            }

            Assert.Equal("true", Api.Get("/api/LocalConfig/unlock?User=first"));
            Assert.Equal("true", Api.Get("/api/LocalConfig/lock?User=second&App=" + app + "&MaxUsers=1"));
        }
    }
}
