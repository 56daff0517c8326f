/*
 * Records port scan results as one entry per port, gathered with the target and mode into a
 * summary.
 */
namespace MiteZo.Core.Models;

public sealed record PortScanEntry(
    int Port,
    string Protocol,
    bool IsOpen,
    string State,
    string? ServiceName,
    string? ProcessName);

public sealed class PortScanSummary
{
    public string Target { get; init; } = "localhost";
    public string Mode { get; init; } = "listeners";
    /// <summary>
    /// Set on its own; nothing here ties it to the number of entries in Ports.
    /// </summary>
    public int ScannedCount { get; init; }
    public List<PortScanEntry> Ports { get; init; } = [];
    public DateTime CapturedAtUtc { get; init; } = DateTime.UtcNow;
}
