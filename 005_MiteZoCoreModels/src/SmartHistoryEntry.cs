namespace MiteZo.Core.Models;

/// <summary>
/// One snapshot of a drive's SMART health. A history of these lets a new
/// reading be compared against prior ones — wear percentage declining,
/// bad sectors growing, power-on hours accumulating.
/// </summary>
public sealed class SmartHistoryEntry
{
    /// <summary>UTC time the reading was taken.</summary>
    public DateTime RecordedAtUtc { get; init; } = DateTime.UtcNow;

    /// <summary>Drive serial number — the primary key for trend tracking.</summary>
    public string DriveSerial { get; init; } = string.Empty;

    /// <summary>Drive model string for human-readable UI display (no semantic identity).</summary>
    public string DriveModel { get; init; } = string.Empty;

    public DiskHealthStatus Status { get; init; }
    /// <summary>
    /// Each metric is nullable so a value the drive did not report stays distinct from a real zero.
    /// </summary>
    public int?   HealthPercent      { get; init; }
    public float? TemperatureC       { get; init; }
    public uint?  PowerOnHours       { get; init; }
    /// <summary>
    /// This is in raw bytes, not the GB used by SensorKind.Data, so convert before comparing the
    /// two.
    /// </summary>
    public ulong? DataWrittenBytes   { get; init; }
    public uint?  ReallocatedSectors { get; init; }
    public uint?  PendingSectors     { get; init; }
}
