/*
 * Records network diagnostics: ping and DNS result lists plus an optional download speed test,
 * bundled into one summary.
 */
namespace MiteZo.Core.Models;

public sealed record SpeedTestResult(
    string Endpoint,
    bool DownloadOk,
    double DownloadMbps,
    long DownloadedBytes,
    TimeSpan DownloadDuration,
    string? Error = null);

public sealed class NetworkSummary
{
    public List<PingStatistics> Pings { get; init; } = [];
    public List<DnsResult> Dns { get; init; } = [];
    public SpeedTestResult? Speed { get; init; }
    /// <summary>
    /// Defaults to the UTC time the summary is created.
    /// </summary>
    public DateTime CapturedAtUtc { get; init; } = DateTime.UtcNow;
}
