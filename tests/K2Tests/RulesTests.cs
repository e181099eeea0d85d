/*
 * Unit tests of the access rules, with no server involved: Request.IsAllowedFrom on hand-built
 * rules, Settings.Get on a small request list, and K2App's seat counting. IsAllowedFrom takes the
 * address by ref and can rewrite it, as the loopback case shows. It also takes an optional
 * ConnectionInfo, which it uses to recognize a local caller. The tests rely on the checks running
 * in this order: local, then this machine's LAN, then the ips list from first entry to last.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using K2_ServerAPI;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace K2Tests
{
    public class RulesTests
    {
        [Fact]
        public void IsAllowedFromAppliesLocalLanAndIpsRules()
        {
            Request request = new Request()
            {
                local = true,
                lan = false,
                ips = new[]
                {
                    new RequestIP() { allow = false, address = "10.9.8.0", mask = "255.255.255.0" },
                    new RequestIP() { allow = true, address = "10.9.0.0", mask = "255.255.0.0" },
                }
            };

            // A connection from the server's own address is local, whatever the address
            ConnectionInfo connection = new DefaultHttpContext().Connection;
            // Equal remote and local addresses make the connection local, and the address is
            // rewritten to the IPv4 loopback.
            connection.RemoteIpAddress = IPAddress.IPv6Loopback;
            connection.LocalIpAddress = IPAddress.IPv6Loopback;
            string address = null;
            Assert.True(request.IsAllowedFrom(ref address, connection));
            Assert.Equal("127.0.0.1", address);

            // An address of this machine's LAN follows the lan rule before the ips list
            string lanAddress = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .First(u => u.Address.AddressFamily == AddressFamily.InterNetwork).Address.ToString();
            // The address taken is the first IPv4 address of an up, non-loopback interface; the
            // test throws if there is none. With lan false it is refused, and with lan true it is
            // allowed.
            Assert.False(request.IsAllowedFrom(ref lanAddress, null));
            request.lan = true;
            Assert.True(request.IsAllowedFrom(ref lanAddress, null));

            // The ips list is read in order, and anything else is denied
            address = "10.9.8.7";
            Assert.False(request.IsAllowedFrom(ref address, null));
            address = "10.9.7.7";
            Assert.True(request.IsAllowedFrom(ref address, null));
            address = "172.31.255.1";
            Assert.False(request.IsAllowedFrom(ref address, null));
            address = "not an address";
            Assert.False(request.IsAllowedFrom(ref address, null));

            // An IPv4 address mapped to IPv6 follows its IPv4 rule; a native IPv6 address is denied
            address = "::ffff:10.9.7.7";
            Assert.True(request.IsAllowedFrom(ref address, null));
            address = "2001:db8::a09:707";
            Assert.False(request.IsAllowedFrom(ref address, null));
        }

        [Fact]
        public void SettingsGetMatchesNameAndVerb()
        {
            Settings settings = new Settings()
            {
                requests = new[]
                {
                    new Request() { name = "RemoteConfig.token", verb = "GET", local = true },
                    new Request() { name = "RemoteConfig.updateconfiguration", verb = "POST", lan = true },
                    new Request() { name = "RemoteConfig.updateconfiguration", verb = "POST", local = true },
                }
            };
            // Names match regardless of case, and the verb defaults to GET, so the GET-only token
            // entry is found.
            Assert.True(settings.Get("remoteconfig.TOKEN").local);
            Assert.Null(settings.Get("RemoteConfig.token", "POST"));
            Assert.Null(settings.Get("RemoteConfig.updateconfiguration"));
            // The verb also matches regardless of case, and with two POST entries for the same
            // name the first (lan) one is answered.
            Assert.True(settings.Get("RemoteConfig.updateconfiguration", "post").lan);
            Assert.Null(new Settings().Get("RemoteConfig.token"));
        }

        [Fact]
        public void K2AppRefusesPastTheSeatsAndRenewsAUser()
        {
            K2App app = new K2App() { name = "App" };
            // Zero seats refuses even the first user.
            Assert.False(app.User("first", 0));
            Assert.True(app.User("first", 2));
            Assert.True(app.User("second", 2));
            Assert.False(app.User("third", 2));

            // A user already seated is renewed, not counted again
            Assert.True(app.User("first", 2));
            Assert.Equal(2, app.users.Count);

            // Removing a user frees a seat, and the newcomer is appended after the remaining user.
            app.Remove("first");
            Assert.True(app.User("third", 2));
            Assert.Equal(new[] { "second", "third" }, app.users.Select(u => u.name));
        }
    }
}
