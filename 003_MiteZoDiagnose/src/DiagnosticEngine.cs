/*
 * Runs each diagnostic in turn against one snapshot and sensor set and gathers all their findings
 * into a single report. A diagnostic that throws adds a Warning finding in place of its results,
 * and the rest still run.
 */
using System.Runtime.Versioning;
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;

namespace MiteZo.Diagnose;

[SupportedOSPlatform("windows")]
public sealed class DiagnosticEngine
{
    private readonly IReadOnlyList<IDiagnostic> _diagnostics;

    public DiagnosticEngine(IEnumerable<IDiagnostic>? diagnostics = null)
    {
        // The supplied sequence is copied once into a list. Null selects DefaultSet with its
        // default thresholds.
        _diagnostics = diagnostics?.ToList() ?? DefaultSet();
    }

    /// <summary>
    /// List order is the order findings appear in the report. The four values are the warning and
    /// critical limits passed to ThermalDiagnostic.
    /// </summary>
    public static List<IDiagnostic> DefaultSet(double cpuWarnC = 85, double cpuCritC = 95, double gpuWarnC = 82, double gpuCritC = 90) =>
    [
        new ThermalDiagnostic(cpuWarnC, cpuCritC, gpuWarnC, gpuCritC),
        new BatteryDiagnostic(),
        new StorageDiagnostic(),
        new MemoryConfigDiagnostic(),
        new DriverDiagnostic(),
        new PnpDeviceDiagnostic(),
        new GpuStabilityDiagnostic(),
        new PowerEventDiagnostic(),
        new SystemStateDiagnostic(),
        new BsodDiagnostic(),
        new EventLogDiagnostic(),
    ];

    public async Task<DiagnosticReport> RunAllAsync(
        SystemSnapshot snapshot,
        IReadOnlyList<SensorReading> sensors,
        CancellationToken ct = default)
    {
        var report = new DiagnosticReport { Snapshot = snapshot };

        foreach (var diag in _diagnostics)
        {
            // Cancellation is checked between diagnostics, so a diagnostic that ignores the token
            // still finishes before the loop stops.
            ct.ThrowIfCancellationRequested();
            // A cancellation exception is rethrown only when this token was cancelled. A
            // cancellation from any other token becomes a Warning finding named after the
            // diagnostic.
            try
            {
                var findings = await diag.RunAsync(snapshot, sensors, ct);
                report.Findings.AddRange(findings);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                report.Findings.Add(new DiagnosticFinding(
                    diag.Category,
                    DiagnosticSeverity.Warning,
                    string.Format(Core.Util.Strings.T("diag.error_during_run"), diag.DisplayName),
                    ex.Message));
            }
        }

        return report;
    }
}
