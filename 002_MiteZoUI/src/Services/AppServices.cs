/*
 * Holds the process-wide services. The constructor wires the hardware monitor into sensor polling,
 * polling and notifications into the threshold alerter, and the SMART reader into the WMI
 * system-info provider, then publishes itself as Current. ApplySettings can be called again later
 * to push changed settings into these services. CaptureSnapshotAsync is the path by which
 * snapshots reach both the cache and the SMART history store.
 */
using System.Runtime.Versioning;
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;
using MiteZo.Diagnose;
using MiteZo.Hardware;
using MiteZo.Hardware.Wmi;

namespace MiteZo.UI.Services;

/// <summary>The app's shared services, created once at start-up on the UI thread.</summary>
[SupportedOSPlatform("windows")]
public sealed class AppServices : IDisposable
{
    /// <summary>
    /// Assigned only as the constructor's last step, so it stays null until the first instance is
    /// fully built.
    /// </summary>
    public static AppServices Current { get; private set; } = null!;

    private readonly HardwareMonitor _monitor = new();
    private readonly ISystemInfoProvider _systemInfo;
    private readonly NotificationService _notifications = new();
    private readonly ThresholdAlerter _alerter;

    public AppSettings Settings { get; }
    public IHardwareMonitor Monitor => _monitor;
    public SmartReader SmartReader { get; } = new();
    public SmartHistoryStore SmartHistory { get; } = new();
    public SensorPollingService Polling { get; }
    public DiagnosticEngine Diagnostics { get; private set; } = null!;
    public SystemSnapshot? CachedSnapshot { get; private set; }

    public AppServices(AppSettings settings)
    {
        Settings = settings;
        _systemInfo = new WmiSystemInfoProvider(SmartReader);
        Polling = new SensorPollingService(_monitor);
        _alerter = new ThresholdAlerter(Polling, _notifications);
        // Runs after Polling and _alerter exist because it writes into both.
        ApplySettings(settings);
        Current = this;
    }

    /// <summary>Pushes the settings into the running services and rebuilds the diagnostic set.</summary>
    public void ApplySettings(AppSettings s)
    {
        Polling.Interval = TimeSpan.FromMilliseconds(s.SensorPollingIntervalMs);
        _notifications.Enabled = s.NotificationsEnabled;
        _alerter.CpuTempWarningC = s.CpuTempWarningC;
        _alerter.CpuTempCriticalC = s.CpuTempCriticalC;
        _alerter.GpuTempWarningC = s.GpuTempWarningC;
        _alerter.GpuTempCriticalC = s.GpuTempCriticalC;
        // Each call builds a new engine, so code still holding the previous Diagnostics instance
        // keeps the old thresholds.
        Diagnostics = new DiagnosticEngine(DiagnosticEngine.DefaultSet(s.CpuTempWarningC, s.CpuTempCriticalC, s.GpuTempWarningC, s.GpuTempCriticalC));
    }

    /// <summary>Captures a fresh snapshot, caches it and records the SMART history of each drive that has SMART data.</summary>
    public async Task<SystemSnapshot> CaptureSnapshotAsync(CancellationToken ct = default)
    {
        var snapshot = await _systemInfo.CaptureAsync(ct);
        // The cache is replaced only after a capture succeeds; a failed or cancelled capture
        // leaves the previous snapshot in place.
        CachedSnapshot = snapshot;
        // Drives whose Smart is null are filtered out first, which is what the null-forgiving
        // Smart access below depends on.
        SmartHistory.Append(snapshot.Storage.Where(d => d.Smart is not null).Select(d => new SmartHistoryEntry
        {
            DriveSerial = d.SerialNumber,
            DriveModel = d.Model,
            Status = d.Smart!.Status,
            HealthPercent = d.Smart.HealthPercent,
            TemperatureC = d.Smart.TemperatureC,
            PowerOnHours = d.Smart.PowerOnHours,
            DataWrittenBytes = d.Smart.DataWrittenBytes,
            ReallocatedSectors = d.Smart.ReallocatedSectors,
            PendingSectors = d.Smart.PendingSectors,
        }).ToList());
        return snapshot;
    }

    public void Dispose()
    {
        // Each service is disposed before the one it was built on: the alerter before polling, and
        // polling before the monitor.
        _alerter.Dispose();
        Polling.Dispose();
        _monitor.Dispose();
        SmartReader.Dispose();
    }
}
