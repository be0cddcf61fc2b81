/*
 * Walks the network adapters that are up and returns one warning line per problem found. It flags
 * any adapter whose description or name contains a VPN-related word, and any wired Ethernet link
 * reporting a known speed under 1 Gbps, leaving out virtual, Hyper-V, loopback and Bluetooth
 * labels. If enumeration throws, the lines collected so far are returned.
 */
using System;
using System.Collections.Generic;
using net = System.Net.NetworkInformation;

namespace BeastTuner
{
    // Network problems that hurt Virtual Desktop streaming: active VPN adapters and Ethernet links slower than 1 Gbps.
    public static class NetCheck
    {
        public static List<string> Problems()
        {
            List<string> problems = new List<string>();
            try
            {
                foreach (net.NetworkInterface adapter in net.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter.OperationalStatus != net.OperationalStatus.Up) continue;
                    // Description and name are joined and lower-cased, so the word checks below
                    // ignore case and match in either field.
                    string label = (adapter.Description + " " + adapter.Name).ToLowerInvariant();
                    bool vpn = label.Contains("nordlynx") || label.Contains("wireguard") || label.Contains("tap-windows") || label.Contains("openvpn") || label.Contains("nordvpn") || label.Contains("wintun") || label.Contains("proton");
                    if (vpn) { problems.Add("VPN adapter active (" + adapter.Name + ") - adds latency to Virtual Desktop; disconnect it or allow LAN"); continue; }
                    // Speed is in bits per second, and zero or less means no speed is reported, so
                    // that case is skipped. Example: 100000000 prints as 100 Mbps. An adapter
                    // already flagged as a VPN never reaches this check.
                    if (adapter.NetworkInterfaceType == net.NetworkInterfaceType.Ethernet && !label.Contains("virtual") && !label.Contains("hyper-v") && !label.Contains("loopback") && !label.Contains("bluetooth") && adapter.Speed > 0 && adapter.Speed < 1000000000L)
                        problems.Add("Ethernet '" + adapter.Name + "' is linked at only " + (adapter.Speed / 1000000L) + " Mbps - Virtual Desktop is capped (Cat5 cable? use Cat6)");
                }
            }
            catch { }
            return problems;
        }
    }
}
