/*
 * Raises temperature notifications from sensor updates. The constructor subscribes to the polling
 * service's Updated event, and Dispose unsubscribes. On each update it takes the hottest CPU, GPU
 * and storage temperature reading. It checks each against that category's critical threshold first
 * and then the warning one, so each category raises at most one notification per update.
 * Thresholds are settable properties read on every update, so a change takes effect at the next
 * poll.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using MiteZo.Core.Models;

namespace MiteZo.UI.Services;

[SupportedOSPlatform("windows")]
public sealed class ThresholdAlerter : IDisposable
{
    private readonly SensorPollingService _polling;
    private readonly NotificationService _notifier;

    /// <summary>
    /// Defaults are in °C. Critical is tested before warning, so each pair needs warning ≤ critical
    /// for both levels to be reachable.
    /// </summary>
    public double CpuTempWarningC { get; set; } = 85.0;
    public double CpuTempCriticalC { get; set; } = 95.0;

    public double GpuTempWarningC { get; set; } = 82.0;
    public double GpuTempCriticalC { get; set; } = 90.0;

    public double DiskTempWarningC { get; set; } = 55.0;
    public double DiskTempCriticalC { get; set; } = 65.0;

    public ThresholdAlerter(SensorPollingService polling, NotificationService notifier)
    {
        _polling = polling;
        _notifier = notifier;
        _polling.Updated += OnSensors;
    }

    /// <summary>
    /// Example: CPU readings 71 and 88.4 give a maximum of 88.4. That is below 95 but at least 85,
    /// so a warning is shown with "88.4" in the body and cpu-temp-warning passed along. A reading
    /// equal to a threshold counts as reaching it.
    /// </summary>
    private void OnSensors(IReadOnlyList<SensorReading> readings)
    {
        double? cpuMax = MaxBy(readings, r => r.HardwareKind == HardwareKind.Cpu && r.Kind == SensorKind.Temperature);
        if (cpuMax is { } cpu)
        {
            var loc = Localization.Instance;
            if (cpu >= CpuTempCriticalC)
                _notifier.Show(loc["alert.cpu_crit_title"],
                    string.Format(loc["alert.cpu_crit_body"], $"{cpu:F1}"),
                    "cpu-temp-critical", NotificationLevel.Critical);
            else if (cpu >= CpuTempWarningC)
                _notifier.Show(loc["alert.cpu_warn_title"],
                    string.Format(loc["alert.cpu_warn_body"], $"{cpu:F1}"),
                    "cpu-temp-warning", NotificationLevel.Warning);
        }

        // Readings from all three GPU kinds are pooled, so the alert follows the hottest GPU of
        // any vendor.
        double? gpuMax = MaxBy(readings, r => r.HardwareKind is HardwareKind.GpuNvidia or HardwareKind.GpuAmd or HardwareKind.GpuIntel
                                              && r.Kind == SensorKind.Temperature);
        if (gpuMax is { } gpu)
        {
            var loc = Localization.Instance;
            if (gpu >= GpuTempCriticalC)
                _notifier.Show(loc["alert.gpu_crit_title"],
                    string.Format(loc["alert.gpu_crit_body"], $"{gpu:F1}"),
                    "gpu-temp-critical", NotificationLevel.Critical);
            else if (gpu >= GpuTempWarningC)
                _notifier.Show(loc["alert.gpu_warn_title"],
                    string.Format(loc["alert.gpu_warn_body"], $"{gpu:F1}"),
                    "gpu-temp-warning", NotificationLevel.Warning);
        }

        double? diskMax = MaxBy(readings, r => r.HardwareKind == HardwareKind.Storage && r.Kind == SensorKind.Temperature);
        if (diskMax is { } disk)
        {
            var loc = Localization.Instance;
            if (disk >= DiskTempCriticalC)
                _notifier.Show(loc["alert.disk_crit_title"],
                    string.Format(loc["alert.disk_crit_body"], $"{disk:F1}"),
                    "disk-temp-critical", NotificationLevel.Critical);
            else if (disk >= DiskTempWarningC)
                _notifier.Show(loc["alert.disk_warn_title"],
                    string.Format(loc["alert.disk_warn_body"], $"{disk:F1}"),
                    "disk-temp-warning", NotificationLevel.Warning);
        }
    }

    /// <summary>
    /// Returns the largest Value among readings that pass the filter and have a value. It returns
    /// null when nothing matches or every match has no value; the caller then skips that category
    /// without alerting.
    /// </summary>
    private static double? MaxBy(IReadOnlyList<SensorReading> readings, System.Func<SensorReading, bool> filter)
    {
        double? best = null;
        foreach (var r in readings)
        {
            if (!filter(r)) continue;
            if (r.Value is not { } v) continue;
            if (best is null || v > best) best = v;
        }
        return best;
    }

    /// <summary>
    /// Detaching from Updated stops the polling service from calling this alerter after disposal.
    /// </summary>
    public void Dispose()
    {
        _polling.Updated -= OnSensors;
    }
}
