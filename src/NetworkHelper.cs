/*
 * Finds which local IPv4 address this machine should use and describes the adapter that holds it.
 * GetAllCandidateAdapters walks every network interface, drops loopback, tunnel and name-matched
 * virtual adapters, and turns each usable IPv4 address into a scored NetworkAdapterDetail sorted
 * best first. DetectActiveIpAddress picks one address through a chain of fallbacks: a valid
 * preferred address, a UDP socket aimed at a candidate's gateway, fixed outside targets, the top
 * candidate, a raw interface scan, and finally loopback. GetActiveAdapterDetail maps that address
 * back to a candidate or builds a synthetic record. No state is kept between calls, and exceptions
 * are caught so callers get partial results instead of errors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace SchoolBellSystem
{
    /// <summary>
    /// One instance per usable IPv4 address rather than per adapter, so an adapter with two
    /// addresses yields two entries that share Id, Name and Gateway.
    /// </summary>
    public class NetworkAdapterDetail
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public NetworkInterfaceType InterfaceType { get; set; }
        public OperationalStatus Status { get; set; }
        public string IPv4Address { get; set; }
        public string SubnetMask { get; set; }
        public string Gateway { get; set; }
        public bool HasGateway { get; set; }
        public int Score { get; set; } = 0;

        /// <summary>
        /// Only Wi-Fi and Ethernet get friendly labels; any other type shows its enum name.
        /// </summary>
        public string TypeName
        {
            get
            {
                if (InterfaceType == NetworkInterfaceType.Wireless80211) return "Wi-Fi";
                if (InterfaceType == NetworkInterfaceType.Ethernet) return "Ethernet";
                return InterfaceType.ToString();
            }
        }

        public string DisplaySummary
        {
            get
            {
                string gw = HasGateway ? " • Gateway: " + Gateway : "";
                return string.Format("{0} ({1}) • IP: {2}{3}", Name, TypeName, IPv4Address, gw);
            }
        }

        /// <summary>
        /// Anything that formats the object as text shows the summary line.
        /// </summary>
        public override string ToString() => DisplaySummary;
    }

    public static class NetworkHelper
    {
        public static bool IsValidLocalIPv4(IPAddress ip)
        {
            if (ip == null || ip.AddressFamily != AddressFamily.InterNetwork) return false;
            if (IPAddress.IsLoopback(ip)) return false;

            byte[] bytes = ip.GetAddressBytes();
            if (bytes[0] == 0) return false;
            if (bytes[0] == 127) return false;
            if (bytes[0] == 169 && bytes[1] == 254) return false;
            if (bytes[0] >= 224 && bytes[0] <= 239) return false;
            if (bytes[0] == 255 && bytes[1] == 255 && bytes[2] == 255 && bytes[3] == 255) return false;

            return true;
        }

        /// <summary>
        /// Returning true means the adapter is skipped; a null adapter counts as excluded.
        /// </summary>
        public static bool IsExcludedAdapter(NetworkInterface ni)
        {
            if (ni == null) return true;
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) return true;
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) return true;

            string name = (ni.Name ?? "").ToLowerInvariant();
            string desc = (ni.Description ?? "").ToLowerInvariant();

            // strictly exclude virtual/vpn/container adapters
            string[] excludeKeywords = new[]
            {
                "bluetooth",
                "virtual",
                "pseudo",
                "vmware",
                "hyper-v",
                "npcap",
                "tap-windows",
                "tap-",
                "wsl",
                "teredo",
                "tailscale",
                "zerotier",
                "wireguard",
                "hamachi",
                "host-only",
                "vethernet",
                "wi-fi direct virtual",
                "wifi direct virtual",
                "p2p"
            };

            // Substring match on lower-cased text, so any name or description merely containing a
            // keyword, such as "virtual" or "p2p", excludes the adapter.
            foreach (string kw in excludeKeywords)
            {
                if (name.Contains(kw) || desc.Contains(kw)) return true;
            }
            return false;
        }

        public static List<NetworkAdapterDetail> GetAllCandidateAdapters()
        {
            var results = new List<NetworkAdapterDetail>();
            try
            {
                var adapters = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var ni in adapters)
                {
                    if (IsExcludedAdapter(ni)) continue;

                    var props = ni.GetIPProperties();
                    string gateway = "None";
                    bool hasGateway = false;
                    try
                    {
                        foreach (var gw in props.GatewayAddresses)
                        {
                            if (gw != null && gw.Address != null && gw.Address.AddressFamily == AddressFamily.InterNetwork && !gw.Address.Equals(IPAddress.Any) && !gw.Address.ToString().StartsWith("0."))
                            {
                                gateway = gw.Address.ToString();
                                hasGateway = true;
                                break;
                            }
                        }
                    }
                    catch { }

                    foreach (var unicast in props.UnicastAddresses)
                    {
                        if (unicast != null && IsValidLocalIPv4(unicast.Address))
                        {
                            int score = 0;

                            // Score active operational status
                            if (ni.OperationalStatus == OperationalStatus.Up) score += 500;
                            if (hasGateway) score += 1000;

                            // Prefer physical adapters
                            if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet) score += 300;
                            else if (ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) score += 250;

                            // Prefer typical LAN ranges
                            byte[] bytes = unicast.Address.GetAddressBytes();
                            // Private ranges are ranked 192.168/16 over 10/8 over 172.16/12, and
                            // any other address still gets 100.
                            if (bytes[0] == 192 && bytes[1] == 168) score += 200;
                            else if (bytes[0] == 10) score += 180;
                            else if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) score += 160;
                            else score += 100;

                            // Check traffic statistics
                            try
                            {
                                var stats = ni.GetIPv4Statistics();
                                if (stats.BytesReceived > 0) score += 50;
                            }
                            catch { }

                            // Bonus if has valid DNS addresses
                            try
                            {
                                if (props.DnsAddresses != null && props.DnsAddresses.Count > 0) score += 50;
                            }
                            catch { }

                            results.Add(new NetworkAdapterDetail
                            {
                                Id = ni.Id,
                                Name = ni.Name,
                                Description = ni.Description,
                                InterfaceType = ni.NetworkInterfaceType,
                                Status = ni.OperationalStatus,
                                IPv4Address = unicast.Address.ToString(),
                                SubnetMask = unicast.IPv4Mask != null ? unicast.IPv4Mask.ToString() : "255.255.255.0",
                                Gateway = gateway,
                                HasGateway = hasGateway,
                                Score = score
                            });
                        }
                    }
                }
            }
            catch { }

            // Sorts by descending score; List.Sort is not stable, so the order of equal scores is
            // not fixed.
            results.Sort((a, b) => b.Score.CompareTo(a.Score));
            return results;
        }

        public static string DetectActiveIpAddress(string preferredIp = null)
        {
            // 1. If user has manually entered a specific IPv4, use it
            if (!string.IsNullOrEmpty(preferredIp))
            {
                preferredIp = preferredIp.Trim();
                // "auto" and "default" in any letter case count as no preference and fall through
                // to detection.
                if (!string.Equals(preferredIp, "auto", StringComparison.OrdinalIgnoreCase) && !string.Equals(preferredIp, "default", StringComparison.OrdinalIgnoreCase))
                {
                    if (IPAddress.TryParse(preferredIp, out var specific) && IsValidLocalIPv4(specific))
                    {
                        var candidates = GetAllCandidateAdapters();
                        foreach (var c in candidates)
                        {
                            if (c.IPv4Address == preferredIp) return c.IPv4Address;
                        }
                        // A valid preferred address is returned even when no current adapter holds
                        // it; an invalid or unparseable one is ignored.
                        return preferredIp;
                    }
                }
            }

            // This list is reused by step 4 below, so it is enumerated only once here.
            var candidatesActive = GetAllCandidateAdapters();

            // 2. Attempt socket routing table check with adapters that have gateway routes
            foreach (var c in candidatesActive)
            {
                if (c.HasGateway)
                {
                    try
                    {
                        // Connecting a UDP socket sends no datagram; it only makes the OS choose a
                        // route, which fills LocalEndPoint with the source address for that route.
                        using (Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                        {
                            // Safe to parse because HasGateway is set only together with a real
                            // gateway address; the loop follows score order, so the highest-ranked
                            // gateway adapter is tried first.
                            sock.Connect(IPAddress.Parse(c.Gateway), 65530);
                            if (sock.LocalEndPoint is IPEndPoint ep && IsValidLocalIPv4(ep.Address))
                            {
                                return ep.Address.ToString();
                            }
                        }
                    }
                    catch { }
                }
            }

            // 3. Try default external gate DNS targets
            string[] targets = { "8.8.8.8", "1.1.1.1", "192.168.1.1", "192.168.0.1", "10.0.0.1" };
            // When a target has no route, Connect throws, the exception is swallowed and the next
            // target is tried.
            foreach (var target in targets)
            {
                try
                {
                    using (Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                    {
                        sock.Connect(target, 65530);
                        if (sock.LocalEndPoint is IPEndPoint ep && IsValidLocalIPv4(ep.Address))
                        {
                            return ep.Address.ToString();
                        }
                    }
                }
                catch { }
            }

            // 4. First candidate
            if (candidatesActive.Count > 0)
            {
                // Reached only when no socket probe succeeded; the list is sorted, so this is the
                // highest score.
                return candidatesActive[0].IPv4Address;
            }

            // 5. Last resort scan
            try
            {
                // Reached only with no candidates; this scan skips just loopback, so adapters
                // excluded by keyword or tunnel type can be returned here.
                var adapters = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var ni in adapters)
                {
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    var props = ni.GetIPProperties();
                    foreach (var unicast in props.UnicastAddresses)
                    {
                        if (unicast != null && IsValidLocalIPv4(unicast.Address))
                        {
                            return unicast.Address.ToString();
                        }
                    }
                }
            }
            catch { }

            // GetActiveAdapterDetail treats this value as a disconnected network.
            return "127.0.0.1";
        }

        /// <summary>
        /// Enumerates interfaces again after DetectActiveIpAddress did, so the adapter list can
        /// differ between the two calls.
        /// </summary>
        public static NetworkAdapterDetail GetActiveAdapterDetail(string preferredIp = null)
        {
            string activeIp = DetectActiveIpAddress(preferredIp);
            var all = GetAllCandidateAdapters();
            foreach (var a in all)
            {
                // Matches by address text and returns the first, highest-scored entry holding that
                // address.
                if (a.IPv4Address == activeIp) return a;
            }

            // Fallback mock or found from socket check
            return new NetworkAdapterDetail
            {
                Name = activeIp == "127.0.0.1" ? "Loopback" : "Active LAN Adapter",
                Description = activeIp == "127.0.0.1" ? "Network Disconnected (Localhost only)" : "Configured Static/LAN IPv4",
                IPv4Address = activeIp,
                Gateway = "None",
                HasGateway = false,
                Status = activeIp == "127.0.0.1" ? OperationalStatus.Down : OperationalStatus.Up,
                InterfaceType = NetworkInterfaceType.Ethernet
            };
        }
    }
}
