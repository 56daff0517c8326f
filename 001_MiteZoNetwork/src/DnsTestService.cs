/*
 * Times a hostname lookup through the operating system's resolver and packs the outcome, elapsed
 * milliseconds and resolved addresses into a DnsResult. Failures are caught and returned as an
 * unsuccessful result carrying the exception message instead of being thrown.
 */
using System.Diagnostics;
using System.Net;
using MiteZo.Core.Models;

namespace MiteZo.Network;

public sealed class DnsTestService
{
    /// <summary>
    /// Each entry pairs a display name with a server address, and the diagnostic engine runs one
    /// lookup per entry.
    /// </summary>
    public static IReadOnlyList<(string Display, string Server)> DefaultServers { get; set; } =
    [
        ("Google", "8.8.8.8"),
        ("Cloudflare", "1.1.1.1"),
        ("KT", "168.126.63.1"),
        ("SK", "210.220.163.82"),
    ];

    public static string DefaultHostname { get; set; } = "www.google.com";

    public async Task<DnsResult> ResolveAsync(
        string display,
        string serverHint,
        string hostname = "www.google.com",
        CancellationToken ct = default)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // The server hint is not passed to the lookup; it is only copied into the result as a
            // label.
            var addresses = await Dns.GetHostAddressesAsync(hostname, ct);
            stopwatch.Stop();
            return new DnsResult(
                serverHint,
                display,
                hostname,
                addresses.Length > 0,
                stopwatch.Elapsed.TotalMilliseconds,
                addresses.Select(a => a.ToString()).ToArray());
        }
        catch (Exception ex)
        {
            // The catch also takes cancellation, so a cancelled lookup comes back as a failed
            // result with its elapsed time.
            stopwatch.Stop();
            return new DnsResult(serverHint, display, hostname, false, stopwatch.Elapsed.TotalMilliseconds, Array.Empty<string>(), ex.Message);
        }
    }
}
