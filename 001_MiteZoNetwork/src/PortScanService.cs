/*
 * Reads the machine's current TCP and UDP listener endpoints from IPGlobalProperties and builds
 * one PortScanEntry for each, adding a service name when the port appears in WellKnown. All
 * endpoints are gathered into one list before duplicates are removed, so the summary's count and
 * its rows can differ.
 */
using System.Net.NetworkInformation;
using MiteZo.Core.Models;

namespace MiteZo.Network;

/// <summary>
/// Lists this machine's listening TCP and UDP endpoints; nothing is sent over the network.
/// </summary>
public sealed class PortScanService
{
    /// <summary>
    /// Port-to-name lookup; GetValueOrDefault gives null for any unlisted port, so that entry has
    /// no service name.
    /// </summary>
    private static readonly Dictionary<int, string> WellKnown = new()
    {
        [20] = "FTP-Data", [21] = "FTP", [22] = "SSH", [23] = "Telnet", [25] = "SMTP", [53] = "DNS",
        [67] = "DHCP", [68] = "DHCP", [80] = "HTTP", [110] = "POP3", [123] = "NTP", [135] = "RPC",
        [137] = "NetBIOS-NS", [138] = "NetBIOS-DGM", [139] = "NetBIOS-SSN", [143] = "IMAP", [161] = "SNMP",
        [443] = "HTTPS", [445] = "SMB", [500] = "IKE", [1900] = "SSDP", [3306] = "MySQL", [3389] = "RDP",
        [5353] = "mDNS", [5355] = "LLMNR", [5432] = "PostgreSQL", [5900] = "VNC", [8080] = "HTTP-Alt",
    };

    public PortScanSummary ScanLocalListeners()
    {
        var props = IPGlobalProperties.GetIPGlobalProperties();
        var ports = props.GetActiveTcpListeners()
            .Select(ep => new PortScanEntry(ep.Port, "TCP", true, "Listen", WellKnown.GetValueOrDefault(ep.Port), null))
            .Concat(props.GetActiveUdpListeners()
                .Select(ep => new PortScanEntry(ep.Port, "UDP", true, "Listen", WellKnown.GetValueOrDefault(ep.Port), null)))
            .ToList();
        // ScannedCount counts every endpoint, while Ports keeps one row per port and protocol, so
        // a port listened on at two local addresses counts twice but shows once; rows sort by
        // port, then "TCP" before "UDP".
        return new PortScanSummary
        {
            ScannedCount = ports.Count,
            Ports = ports.DistinctBy(p => (p.Port, p.Protocol)).OrderBy(p => p.Port).ThenBy(p => p.Protocol).ToList(),
        };
    }
}
