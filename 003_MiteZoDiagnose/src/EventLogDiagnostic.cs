/*
 * Queries the System event log through SystemLog.Read, keeping only each event's level and
 * provider, and always returns exactly one finding: Unknown when access is denied, Ok when nothing
 * matched, and otherwise a count of critical and error events with the busiest sources. Any other
 * exception, cancellation included, reaches the caller.
 */
using System.Runtime.Versioning;
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;
using MiteZo.Core.Util;

namespace MiteZo.Diagnose;

/// <summary>
/// Counts Critical (Level 1) and Error (Level 2) events in the System log and names the three most
/// frequent sources. Errors are common on healthy machines, so only a Critical event or 20 and more
/// errors make a Warning; fewer are Info.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class EventLogDiagnostic : IDiagnostic
{
    private const int LookbackDays = 7;
    private const int MaxEvents = 1000;

    public DiagnosticCategory Category => DiagnosticCategory.EventLog;
    public string DisplayName => Strings.T("diag.name.eventlog");

    public Task<IReadOnlyList<DiagnosticFinding>> RunAsync(SystemSnapshot snapshot, IReadOnlyList<SensorReading> sensors, CancellationToken ct = default)
    {
        var findings = new List<DiagnosticFinding>();
        List<(byte? Level, string Provider)> events;
        try
        {
            // The start time is local, and MaxEvents caps the read, so on a noisy machine the
            // counts and severity are based on at most 1000 events.
            events = SystemLog.Read("*[System[(Level=1 or Level=2)]]", DateTime.Now.AddDays(-LookbackDays), MaxEvents,
                ev => (ev.Level, ev.ProviderName ?? "?"), ct);
        }
        catch (UnauthorizedAccessException)
        {
            findings.Add(new DiagnosticFinding(
                Category, DiagnosticSeverity.Unknown,
                Strings.T("diag.eventlog.denied.title"),
                Strings.T("diag.eventlog.denied.desc"),
                Strings.T("diag.eventlog.denied.rec")));
            return Task.FromResult<IReadOnlyList<DiagnosticFinding>>(findings);
        }

        if (events.Count == 0)
        {
            findings.Add(new DiagnosticFinding(
                Category, DiagnosticSeverity.Ok,
                string.Format(Strings.T("diag.eventlog.ok.title"), LookbackDays),
                Strings.T("diag.eventlog.ok.desc")));
            return Task.FromResult<IReadOnlyList<DiagnosticFinding>>(findings);
        }

        int critical = events.Count(e => e.Level == 1);
        // The query returns only levels 1 and 2, so every event that is not critical is counted as
        // an error.
        int errors = events.Count - critical;
        // Events with no provider name were mapped to "?" and are grouped together; with 12 from
        // A, 5 from B and 1 from C the text is "A (12), B (5), C (1)".
        var top = events.GroupBy(e => e.Provider)
            .OrderByDescending(g => g.Count())
            .Take(3)
            .Select(g => $"{g.Key} ({g.Count()})");

        findings.Add(new DiagnosticFinding(
            Category, critical > 0 || errors >= 20 ? DiagnosticSeverity.Warning : DiagnosticSeverity.Info,
            string.Format(Strings.T("diag.eventlog.errors.title"), critical, errors, LookbackDays),
            string.Format(Strings.T("diag.eventlog.errors.desc"), string.Join(", ", top)),
            Strings.T("diag.eventlog.errors.rec")));

        return Task.FromResult<IReadOnlyList<DiagnosticFinding>>(findings);
    }
}
