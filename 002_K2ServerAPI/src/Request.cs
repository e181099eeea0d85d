using System;
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.NetworkInformation;

using System.Net.Sockets;
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;

namespace K2_ServerAPI
{
    /// <summary>
    /// Represent the shared IP address information
    /// </summary>
    public class RequestIP
    {
        /// <summary>
        /// Allow (true) or deny (false) condition
        /// </summary>
        public bool allow { get; set; }
        /// <summary>
        /// IP Address in format: xxx.xxx.xxx.xxx
        /// </summary>
        public string address { get; set; } = string.Empty;
        /// <summary>
        /// Network mask for IP Address  in format: xxx.xxx.xxx.xxx
        /// </summary>
        public string mask { get; set; } = string.Empty;
    }

    /// <summary>
    /// Represent the mapping in the API controller
    /// </summary>
    public class Request
    {
        /// <summary>
        /// Gets or sets the API endpoint suffix name of the mapping in the controller
        /// </summary>
        public string name { get; set; } = String.Empty;
        /// <summary>
        /// Gets or sets the HTTP verb for the mapping in the controller. Default is GET
        /// </summary>
        public string verb { get; set; } = "GET";
        /// <summary>
        /// Gets or sets the use of API from localhost. Dfault is false.
        /// </summary>
        public bool local { get; set; }
        /// <summary>
        /// Gets or sets the use of API from the same IPV4 subnet of current LAN. Default is false.
        /// </summary>
        public bool lan { get; set; }

        /// <summary>
        /// Gets or sets the custom use of IPV4 for network subnet of current LAN. Default is Null.
        /// </summary>
        public IEnumerable<RequestIP> ips { get; set; }

        /// <summary>
        /// Checks if current request is allowed from connection IP
        /// </summary>
        /// <param name="Address">IP Address of connection as input or result if connection is loopback VM</param>
        /// <param name="Connection">Connection information</param>
        /// <returns>Returns true if address is allowed other false.
        /// The output Address is the valid string mapped IP Address</returns>
        public bool IsAllowedFrom(ref string Address, ConnectionInfo Connection)
        {
            // Checks run in a fixed order: local or loopback first, then LAN subnets, then the ips
            // list. The first match decides, and anything else is denied.
            IPAddress RemoteIP = null;

            // Without full connection data, the caller-supplied Address string is parsed instead.
            if (Connection != null && Connection.RemoteIpAddress != null && Connection.LocalIpAddress != null)
            {
                RemoteIP = Connection.RemoteIpAddress;
                // A request from the server's own address counts as local, even when it is not a
                // loopback address.
                if (Connection.RemoteIpAddress.Equals(Connection.LocalIpAddress) || IPAddress.IsLoopback(Connection.RemoteIpAddress))
                {
                    if (RemoteIP.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        if (RemoteIP.Equals(IPAddress.IPv6Loopback))
                        {
                            RemoteIP = IPAddress.Loopback;
                        }
                        else if (RemoteIP.IsIPv4MappedToIPv6)
                        {
                            // IPv4 addresses mapped to IPv6 go back to IPv4; other IPv6 addresses
                            // stay as they are.
                            RemoteIP = RemoteIP.MapToIPv4();
                        }
                    }

                    Address = RemoteIP.ToString();
                    return local; //allow/deny
                }
            }
            else if (!String.IsNullOrWhiteSpace(Address))
            {
                // If the string cannot be parsed, RemoteIP stays null and the request is denied.
                IPAddress.TryParse(Address, out RemoteIP);
            }
            if (RemoteIP != null)
            {
                if (RemoteIP.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    if (RemoteIP.Equals(IPAddress.IPv6Loopback))
                    {
                        RemoteIP = IPAddress.Loopback;
                    }
                    else if (RemoteIP.IsIPv4MappedToIPv6)
                    {
                        RemoteIP = RemoteIP.MapToIPv4();
                    }
                }

                Address = RemoteIP.ToString();
                // Only IPv4 addresses are matched against subnets; anything else falls through to
                // deny.
                if (RemoteIP.AddressFamily == AddressFamily.InterNetwork)
                {
                    NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
                    foreach (NetworkInterface ni in interfaces)
                    {
                        // Loopback interfaces and interfaces that are down are skipped, so only
                        // active LAN subnets count.
                        if (ni.NetworkInterfaceType != NetworkInterfaceType.Loopback && ni.OperationalStatus == OperationalStatus.Up)
                        {
                            IPInterfaceProperties ipProp = ni.GetIPProperties();
                            foreach (UnicastIPAddressInformation uni in ipProp.UnicastAddresses)
                            {
                                if (uni.Address.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    if (IsIn(RemoteIP, uni.Address, uni.IPv4Mask))
                                    {
                                        // A LAN match returns before the ips list is read, so an
                                        // ips entry covering a LAN subnet never applies.
                                        return lan;
                                    }
                                }
                            }
                        }
                    }
                    if (ips != null)
                    {
                        foreach (var ip in ips)
                        {
                            // Entries with an address or mask that cannot be parsed are skipped,
                            // and list order decides between overlapping subnets.
                            if (ip.address != null && ip.mask != null)
                            {
                                IPAddress.TryParse(ip.address, out IPAddress address);
                                IPAddress.TryParse(ip.mask, out IPAddress netmask);
                                if (address != null && netmask != null)
                                {
                                    if (IsIn(RemoteIP, address, netmask))
                                    {
                                        return ip.allow;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        private IPAddress GetNetworkAddress(IPAddress address, IPAddress subnetMask)
        {
            byte[] ipAdressBytes = address.GetAddressBytes();
            byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

            // Both addresses must be the same family; for example, an IPv4 address with an IPv6
            // mask throws here.
            if (ipAdressBytes.Length != subnetMaskBytes.Length)
                throw new ArgumentException("Lengths of IP address and subnet mask do not match.");

            byte[] networkAddress = new byte[ipAdressBytes.Length];
            for (int i = 0; i < networkAddress.Length; i++)
            {
                networkAddress[i] = (byte)(ipAdressBytes[i] & (subnetMaskBytes[i]));
            }
            return new IPAddress(networkAddress);
        }

        private bool IsIn(IPAddress IPV4, IPAddress IPV4base, IPAddress IPV4mask)
        {
            var b = GetNetworkAddress(IPV4base, IPV4mask);
            var s = GetNetworkAddress(IPV4, IPV4mask);
            return b.Equals(s);
        }
    }
}
