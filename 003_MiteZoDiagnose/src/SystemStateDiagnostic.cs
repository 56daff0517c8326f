/*
 * Always yields two findings: an activation result from the snapshot's OS data, and an uptime
 * result from the system tick count. It completes synchronously and reads no sensors.
 */
using System.Runtime.Versioning;
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;
using MiteZo.Core.Util;

namespace MiteZo.Diagnose;

/// <summary>
/// Windows activation from the snapshot, and uptime since the last full boot (Fast Startup does not
/// reset it): 7 days and up suggest a restart, 30 and up is a Warning.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SystemStateDiagnostic : IDiagnostic
{
    public DiagnosticCategory Category => DiagnosticCategory.System;
    public string DisplayName => Strings.T("diag.name.system");

    public Task<IReadOnlyList<DiagnosticFinding>> RunAsync(SystemSnapshot snapshot, IReadOnlyList<SensorReading> sensors, CancellationToken ct = default)
    {
        var findings = new List<DiagnosticFinding>();
        var os = snapshot.Os;

        // The Ok finding names the caption and build; the Warning names only the caption and adds
        // a recommendation.
        if (os.IsActivated)
            findings.Add(new DiagnosticFinding(
                Category, DiagnosticSeverity.Ok,
                Strings.T("diag.system.activated.title"),
                string.Format(Strings.T("diag.system.activated.desc"), os.Caption, os.BuildNumber)));
        else
            findings.Add(new DiagnosticFinding(
                Category, DiagnosticSeverity.Warning,
                Strings.T("diag.system.not_activated.title"),
                string.Format(Strings.T("diag.system.not_activated.desc"), os.Caption),
                Strings.T("diag.system.not_activated.rec")));

        // Environment.TickCount64 counts milliseconds since the system started, so uptime follows
        // from it directly.
        var uptime = TimeSpan.FromMilliseconds(Environment.TickCount64);
        // The cast truncates: 6.9 days gives 6 and an Ok finding, 7.0 gives Info, and 30 or more
        // gives Warning.
        int days = (int)uptime.TotalDays;
        if (days >= 7)
            findings.Add(new DiagnosticFinding(
                Category, days >= 30 ? DiagnosticSeverity.Warning : DiagnosticSeverity.Info,
                string.Format(Strings.T("diag.system.uptime.title"), days),
                Strings.T("diag.system.uptime.desc"),
                Strings.T("diag.system.uptime.rec")));
        else
            findings.Add(new DiagnosticFinding(
                Category, DiagnosticSeverity.Ok,
                string.Format(Strings.T("diag.system.uptime_ok.title"), uptime.TotalHours),
                Strings.T("diag.system.uptime_ok.desc")));

        // Nothing here awaits, so an already completed task is returned.
        return Task.FromResult<IReadOnlyList<DiagnosticFinding>>(findings);
    }
}
