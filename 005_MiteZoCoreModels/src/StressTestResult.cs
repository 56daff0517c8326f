/*
 * Holds a stress run's summary: planned and actual duration, temperature and clock figures,
 * throttling and abort flags, samples and verdict.
 */
namespace MiteZo.Core.Models;

public sealed class StressTestResult
{
    /// <summary>
    /// Defaults to the UTC creation time unless an initializer sets it.
    /// </summary>
    public DateTime StartedAtUtc { get; init; } = DateTime.UtcNow;
    public TimeSpan PlannedDuration { get; init; }
    public TimeSpan ActualDuration { get; init; }
    public double? PeakTempC { get; init; }
    public double? AverageTempC { get; init; }
    public double? MaxClockMhz { get; init; }
    public double? MinClockUnderLoadMhz { get; init; }
    public bool ThermalThrottlingDetected { get; init; }
    public bool Aborted { get; init; }
    public double? PeakDiskTempC { get; init; }
    public bool DiskThrottlingRisk { get; init; }
    public List<StressSample> Samples { get; init; } = [];
    public string Verdict { get; init; } = string.Empty;
}
