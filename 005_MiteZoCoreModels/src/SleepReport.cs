/*
 * Records the outcome of a sleep diagnosis. The small records describe wake timers, wake-armed
 * devices and suggested fixes, and SleepReport gathers them with init-only power-state flags.
 * Every list defaults to empty, so callers can enumerate without null checks.
 */
namespace MiteZo.Core.Models;

public sealed record WakeTimer(string Description);

public sealed record WakeDevice(string Name);

/// <summary>
/// DeviceName defaults to null when a fix is not tied to one device.
/// </summary>
public sealed record SleepFix(
    SleepFixKind Kind,
    string Title,
    string Explanation,
    DiagnosticSeverity Severity,
    string? DeviceName = null);

/// <summary>
/// All properties are init-only, so a report is filled once in an object initializer.
/// </summary>
public sealed class SleepReport
{
    public bool UsesModernStandby { get; init; }
    public bool SupportsS3 { get; init; }

    public List<string> AvailableSleepStates   { get; init; } = [];
    public List<string> UnavailableSleepStates { get; init; } = [];

    public List<WakeTimer>        WakeTimers      { get; init; } = [];
    public List<WakeDevice>       WakeArmedDevices{ get; init; } = [];
    public List<DiagnosticFinding> Findings       { get; init; } = [];
    public List<SleepFix>          RecommendedFixes { get; init; } = [];

    public bool    FastStartupEnabled { get; init; }
    public bool    HibernateEnabled   { get; init; }
    public string? LastWakeSource     { get; init; }
    public string? SleepStudyReportPath { get; init; }
    public bool    Elevated           { get; init; }

    /// <summary>
    /// Diagnostic info for users: when gathering the sleep data fails, this
    /// carries the underlying error message so the UI can surface it.
    /// </summary>
    public string? RawError           { get; init; }
}
