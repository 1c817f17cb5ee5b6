/*
 * Lists this machine's IPv4 addresses that a friend might dial, each labelled VPN, same Wi-Fi or
 * internet, with advice text for the player. Enumerate walks the interfaces that are up and skips
 * loopback and link-local addresses. It removes duplicates and classifies each address by adapter
 * type, adapter name or address range. It then adds FriendCode's route-probe address if the
 * interfaces missed it, and sorts VPN entries first, then local, then internet. HasVpn reuses the
 * full enumeration.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace VRShooter.Net
{
    public static class HostAddresses
    {
        /// <summary>
        /// Matched as lowercase substrings of the adapter's name and description joined together.
        /// </summary>
        private static readonly string[] VpnMarkers = new string[]
        {
            "hamachi", "zerotier", "radmin", "tailscale", "wireguard",
            "openvpn", "tap-windows", "tap adapter", "softether", "evolve",
            "gameranger", "playit", "netmaker", "nebula", "tinc", "vpn", "tunnel"
        };

        private static bool LooksLikeVpnRange(byte[] b)
        {
            if (b[0] == 25) { return true; }
            if (b[0] == 26) { return true; }
            if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) { return true; }
            if (b[0] == 10 && b[1] == 147) { return true; }
            if (b[0] == 10 && b[1] == 144) { return true; }
            return false;
        }

        public static List<HostAddress> Enumerate()
        {
            List<HostAddress> found = new List<HostAddress>();
            HashSet<string> seen = new HashSet<string>();

            // An exception from the interface listing ends the walk but keeps the entries found so
            // far.
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) { continue; }
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) { continue; }

                    IPInterfaceProperties properties;
                    // An adapter whose properties cannot be read is skipped on its own.
                    try
                    {
                        properties = nic.GetIPProperties();
                    }
                    catch (Exception) { continue; }

                    foreach (UnicastIPAddressInformation info in properties.UnicastAddresses)
                    {
                        IPAddress address = info.Address;
                        if (address.AddressFamily != AddressFamily.InterNetwork) { continue; }
                        if (IPAddress.IsLoopback(address)) { continue; }

                        byte[] b = address.GetAddressBytes();
                        if (b[0] == 169 && b[1] == 254) { continue; } // APIPA: this adapter has not found a network yet

                        string asText = address.ToString();
                        // Deduplicates by text, so an address bound to two adapters appears once,
                        // with the first adapter's classification.
                        if (!seen.Add(asText)) { continue; }

                        // Either test marks the address as VPN.
                        bool vpn = IsVpnAdapter(nic) || LooksLikeVpnRange(b);
                        found.Add(Describe(asText, nic, vpn));
                    }
                }
            }
            catch (Exception) { }

            // Belt and braces: an option seen only here is the address a packet would
            // actually leave by, which is exactly what a friend needs to be handed.
            IPAddress preferred = FriendCode.FindLocalAddress();
            // Described with no adapter and not as VPN, so its kind comes only from
            // InternetGateway.IsRoutable.
            if (preferred != null && seen.Add(preferred.ToString()))
            {
                found.Add(Describe(preferred.ToString(), null, false));
            }

            // Orders by kind alone: VPN 0, local network 1, internet 2.
            found.Sort(delegate (HostAddress a, HostAddress b)
            {
                int sa = a.Kind == AddressKind.Vpn ? 0 : (a.Kind == AddressKind.LocalNetwork ? 1 : 2);
                int sb = b.Kind == AddressKind.Vpn ? 0 : (b.Kind == AddressKind.LocalNetwork ? 1 : 2);
                return sa.CompareTo(sb);
            });
            return found;
        }

        private static bool IsVpnAdapter(NetworkInterface nic)
        {
            if (nic == null) { return false; }

            // Tunnel and PPP adapters count as VPN with no name check.
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
            {
                return true;
            }

            if (nic.NetworkInterfaceType == NetworkInterfaceType.Ppp)
            {
                return true;
            }

            string label = (nic.Name + " " + nic.Description).ToLowerInvariant();
            foreach (string marker in VpnMarkers)
            {
                if (label.Contains(marker)) { return true; }
            }
            return false;
        }

        private static HostAddress Describe(string address, NetworkInterface nic, bool vpn)
        {
            HostAddress result = new HostAddress();
            result.Address = address;

            // The VPN test is applied before the routable test, so a VPN address is never labelled
            // INTERNET.
            if (vpn)
            {
                result.Kind = AddressKind.Vpn;
                result.Label = VpnProductName(nic);
                result.Advice = "Use this if you are both on the same VPN. No port forwarding needed - the VPN already carries the traffic.";
                return result;
            }

            // Non-VPN addresses are split by what InternetGateway.IsRoutable reports for the text.
            if (InternetGateway.IsRoutable(address))
            {
                result.Kind = AddressKind.Internet;
                result.Label = "INTERNET";
                result.Advice = "Reachable from anywhere, as long as UDP " + 7777 + " is open to this machine.";
            }
            else
            {
                result.Kind = AddressKind.LocalNetwork;
                result.Label = "SAME WI-FI";
                result.Advice = "Use this if you are in the same house, on the same Wi-Fi.";
            }
            return result;
        }

        /// <summary>
        /// The first matching product name wins, in the order tested; otherwise, or with no
        /// adapter, a generic label is returned.
        /// </summary>
        private static string VpnProductName(NetworkInterface nic)
        {
            if (nic != null)
            {
                string label = (nic.Name + " " + nic.Description).ToLowerInvariant();
                if (label.Contains("hamachi")) { return "HAMACHI VPN"; }
                if (label.Contains("zerotier")) { return "ZEROTIER VPN"; }
                if (label.Contains("radmin")) { return "RADMIN VPN"; }
                if (label.Contains("tailscale")) { return "TAILSCALE VPN"; }
                if (label.Contains("wireguard")) { return "WIREGUARD VPN"; }
                if (label.Contains("openvpn")) { return "OPENVPN"; }
            }
            return "VPN / VIRTUAL LAN";
        }

        public static bool HasVpn()
        {
            // Runs the whole enumeration, route probe included, on each call.
            List<HostAddress> addresses = Enumerate();
            for (int i = 0; i < addresses.Count; i++)
            {
                if (addresses[i].Kind == AddressKind.Vpn)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
