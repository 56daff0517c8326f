/*
 * Reads only the timestamps of matching display-reset events from the System log over LookbackDays
 * days, up to MaxEvents, and always returns exactly one finding. That finding is Unknown when
 * access is denied, Ok when no reset was found, and otherwise a count whose description carries
 * the most recent reset time. Only access denial is caught, so other failures and cancellation
 * reach the caller.
 */
using System.Runtime.Versioning;
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;
using MiteZo.Core.Util;

namespace MiteZo.Diagnose;

/// <summary>
/// Counts display driver resets (TDR) in the System log: Display 4101 ("display driver stopped
/// responding and has recovered") and the NVIDIA driver's own reset errors (nvlddmkm 13, 14, 153).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class GpuStabilityDiagnostic : IDiagnostic
{
    private const int LookbackDays = 30;
    private const int MaxEvents = 500;

    public DiagnosticCategory Category => DiagnosticCategory.Gpu;
    public string DisplayName => Strings.T("diag.name.gpu");

    public Task<IReadOnlyList<DiagnosticFinding>> RunAsync(SystemSnapshot snapshot, IReadOnlyList<SensorReading> sensors, CancellationToken ct = default)
    {
        var findings = new List<DiagnosticFinding>();
        List<DateTime> resets;
        try
        {
            // The query keeps only TimeCreated, and resets.Max() below picks the newest whatever
            // order the log returns.
            resets = SystemLog.Read(
                "*[System[(Provider[@Name='Display'] and EventID=4101) or (Provider[@Name='nvlddmkm'] and (EventID=13 or EventID=14 or EventID=153))]]",
                DateTime.Now.AddDays(-LookbackDays), MaxEvents, ev => ev.TimeCreated!.Value, ct);
        }
        catch (UnauthorizedAccessException)
        {
            findings.Add(new DiagnosticFinding(
                Category, DiagnosticSeverity.Unknown,
                Strings.T("diag.gpu.denied.title"),
                Strings.T("diag.gpu.denied.desc"),
                Strings.T("diag.gpu.denied.rec")));
            return Task.FromResult<IReadOnlyList<DiagnosticFinding>>(findings);
        }

        // Three or more resets is an Error, one or two a Warning.
        if (resets.Count > 0)
            findings.Add(new DiagnosticFinding(
                Category, resets.Count >= 3 ? DiagnosticSeverity.Error : DiagnosticSeverity.Warning,
                string.Format(Strings.T("diag.gpu.tdr.title"), resets.Count, LookbackDays),
                string.Format(Strings.T("diag.gpu.tdr.desc"), resets.Max()),
                Strings.T("diag.gpu.tdr.rec")));
        else
            findings.Add(new DiagnosticFinding(
                Category, DiagnosticSeverity.Ok,
                Strings.T("diag.gpu.ok.title"),
                string.Format(Strings.T("diag.gpu.ok.desc"), LookbackDays)));

        return Task.FromResult<IReadOnlyList<DiagnosticFinding>>(findings);
    }
}
