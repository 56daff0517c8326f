/*
 * Checks the snapshot's memory modules for two separate problems, a module running below its
 * rating and modules that differ from one another. Each problem found adds its own Warning, so a
 * run can give two. An Ok summary with the module count and total capacity is added only when
 * neither problem is present.
 */
using System.Runtime.Versioning;
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;
using MiteZo.Core.Util;

namespace MiteZo.Diagnose;

/// <summary>
/// Flags modules running below their rated speed (XMP/EXPO off) and modules that differ from each
/// other in capacity, rated speed or part number; Ok when neither applies. No modules, no finding.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class MemoryConfigDiagnostic : IDiagnostic
{
    public DiagnosticCategory Category => DiagnosticCategory.Memory;
    public string DisplayName => Strings.T("diag.name.memory");

    public Task<IReadOnlyList<DiagnosticFinding>> RunAsync(SystemSnapshot snapshot, IReadOnlyList<SensorReading> sensors, CancellationToken ct = default)
    {
        var findings = new List<DiagnosticFinding>();
        var modules = snapshot.MemoryModules;
        if (modules.Count == 0)
            return Task.FromResult<IReadOnlyList<DiagnosticFinding>>(findings);

        // A speed of 0 means WMI did not report it, so such modules are not compared.
        var slow = modules.FirstOrDefault(m => m.ConfiguredSpeedMTs > 0 && m.ConfiguredSpeedMTs < m.SpeedMTs);
        // Only the first slow module is reported; a module rated 3200 MT/s but configured at 2133
        // gives a warning showing 2133 and 3200.
        if (slow is not null)
        {
            findings.Add(new DiagnosticFinding(
                Category, DiagnosticSeverity.Warning,
                string.Format(Strings.T("diag.memory.slow.title"), slow.ConfiguredSpeedMTs, slow.SpeedMTs),
                string.Format(Strings.T("diag.memory.slow.desc"), slow.ConfiguredSpeedMTs, slow.SpeedMTs),
                Strings.T("diag.memory.slow.rec")));
        }

        // Rated speed is compared, not configured speed, and part numbers are trimmed and compared
        // case-insensitively; a single module can never count as mismatched.
        bool mismatched = modules.Select(m => m.CapacityBytes).Distinct().Count() > 1
            || modules.Select(m => m.SpeedMTs).Distinct().Count() > 1
            || modules.Select(m => m.PartNumber.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;
        if (mismatched)
        {
            // Each module becomes its own line starting with a newline and a bullet; manufacturer
            // and part number are joined and trimmed so an empty field leaves no stray space.
            var list = string.Concat(modules.Select(m =>
                $"\n• {m.DeviceLocator}: {ByteFormat.Human(m.CapacityBytes, 0)}, {m.SpeedMTs} MT/s, {$"{m.Manufacturer.Trim()} {m.PartNumber.Trim()}".Trim()}"));
            findings.Add(new DiagnosticFinding(
                Category, DiagnosticSeverity.Warning,
                string.Format(Strings.T("diag.memory.mismatch.title"), modules.Count),
                string.Format(Strings.T("diag.memory.mismatch.desc"), list),
                Strings.T("diag.memory.mismatch.rec"),
                "ram-upgrade"));
        }

        // Reached only when neither warning was added above.
        if (findings.Count == 0)
        {
            ulong total = modules.Aggregate(0ul, (a, m) => a + m.CapacityBytes);
            findings.Add(new DiagnosticFinding(
                Category, DiagnosticSeverity.Ok,
                Strings.T("diag.memory.ok.title"),
                string.Format(Strings.T("diag.memory.ok.desc"), modules.Count, ByteFormat.Human(total, 0))));
        }

        return Task.FromResult<IReadOnlyList<DiagnosticFinding>>(findings);
    }
}
