/*
 * Runs a fixed quick diagnostic in three phases, one after another, and reports a status string
 * before each. It pings every default target concurrently, then resolves the default hostname once
 * per default DNS entry, one at a time. It then times a single download from the first speed
 * endpoint. The three services can be injected through the constructor; any left null are created
 * fresh.
 */
using MiteZo.Core.Models;

namespace MiteZo.Network;

public sealed class NetworkDiagnosticEngine
{
    private readonly PingService _ping;
    private readonly DnsTestService _dns;
    private readonly SpeedTestService _speed;

    public NetworkDiagnosticEngine(PingService? ping = null, DnsTestService? dns = null, SpeedTestService? speed = null)
    {
        _ping = ping ?? new PingService();
        _dns = dns ?? new DnsTestService();
        _speed = speed ?? new SpeedTestService();
    }

    public async Task<NetworkSummary> RunQuickAsync(IProgress<string>? status = null, CancellationToken ct = default)
    {
        var summary = new NetworkSummary();

        status?.Report("Measuring ping...");
        var pings = await _ping.PingMultipleAsync(PingService.DefaultTargets, 4, ct);
        summary.Pings.AddRange(pings);

        status?.Report("Measuring DNS response...");
        foreach (var (display, server) in DnsTestService.DefaultServers)
        {
            // This check is where the loop stops on cancellation, because ResolveAsync turns
            // cancellation into a failed result instead of throwing.
            ct.ThrowIfCancellationRequested();
            summary.Dns.Add(await _dns.ResolveAsync(display, server, DnsTestService.DefaultHostname, ct));
        }

        status?.Report("Measuring download speed...");
        // Index 0 throws if DefaultEndpoints has been replaced with an empty list.
        var endpoint = SpeedTestService.DefaultEndpoints[0];
        // No progress sink is passed, so download progress never reaches the status reporter.
        var speed = await _speed.RunAsync(endpoint.Url, null, ct);
        return new NetworkSummary { Pings = summary.Pings, Dns = summary.Dns, Speed = speed };
    }
}
