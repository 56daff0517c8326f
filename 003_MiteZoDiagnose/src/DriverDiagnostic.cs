/*
 * Parses the first eight characters of each GPU's DriverDate as yyyyMMdd, compares the result with
 * the current UTC time and adds one finding for that GPU. A GPU whose date is shorter than eight
 * characters or does not parse is skipped, so the list can be empty.
 */
using System.Globalization;
using System.Runtime.Versioning;
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;
using MiteZo.Core.Util;

namespace MiteZo.Diagnose;

/// <summary>
/// One finding per GPU with a readable driver date: Warning when the driver is over a year old,
/// Ok otherwise.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DriverDiagnostic : IDiagnostic
{
    private const int MaxAgeDays = 365;

    public DiagnosticCategory Category => DiagnosticCategory.Driver;
    public string DisplayName => Strings.T("diag.name.driver");

    public Task<IReadOnlyList<DiagnosticFinding>> RunAsync(SystemSnapshot snapshot, IReadOnlyList<SensorReading> sensors, CancellationToken ct = default)
    {
        var findings = new List<DiagnosticFinding>();
        foreach (var g in snapshot.Gpus)
        {
            // A WMI-style value made of yyyyMMdd followed by time digits is cut to its date part
            // before parsing.
            if (g.DriverDate.Length < 8
                || !DateTime.TryParseExact(g.DriverDate[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                continue;

            // Whole days, truncated; at exactly 365 days the result is still Ok, and at 366 it
            // becomes a Warning. The parsed date is local-unspecified while the clock is UTC, so
            // the count can shift by up to a day.
            int ageDays = (int)(DateTime.UtcNow - date).TotalDays;
            if (ageDays > MaxAgeDays)
                findings.Add(new DiagnosticFinding(
                    Category, DiagnosticSeverity.Warning,
                    string.Format(Strings.T("diag.driver.old.title"), g.Name),
                    string.Format(Strings.T("diag.driver.old.desc"), g.DriverVersion, date, ageDays),
                    Strings.T("diag.driver.old.rec")));
            else
                findings.Add(new DiagnosticFinding(
                    Category, DiagnosticSeverity.Ok,
                    string.Format(Strings.T("diag.driver.ok.title"), g.Name),
                    string.Format(Strings.T("diag.driver.ok.desc"), g.DriverVersion, date, ageDays)));
        }
        return Task.FromResult<IReadOnlyList<DiagnosticFinding>>(findings);
    }
}
