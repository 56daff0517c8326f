/*
 * Turns the battery wear level from the system snapshot into one graded finding, or into none when
 * there is no battery data to judge.
 */
using System.Runtime.Versioning;
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;

namespace MiteZo.Diagnose;

[SupportedOSPlatform("windows")]
public sealed class BatteryDiagnostic : IDiagnostic
{
    public DiagnosticCategory Category => DiagnosticCategory.Battery;
    public string DisplayName => Core.Util.Strings.T("diag.name.battery");

    public Task<IReadOnlyList<DiagnosticFinding>> RunAsync(SystemSnapshot snapshot, IReadOnlyList<SensorReading> sensors, CancellationToken ct = default)
    {
        var results = new List<DiagnosticFinding>();
        var battery = snapshot.Battery;

        // A missing battery or a zero design capacity gives an empty list, not an Ok finding, so
        // the report shows nothing for this category.
        if (battery is null || battery.DesignCapacityMwh == 0)
        {
            return Task.FromResult<IReadOnlyList<DiagnosticFinding>>(results);
        }

        var wear = battery.WearLevelPercent;
        // The thresholds are checked from high to low so each wear value lands in exactly one
        // band: 45 is Critical, 25 is Warning and 19 is Ok. Only the Critical finding carries the
        // "battery-replace" anchor, which AffiliateLinkProvider.Resolve turns into a product.
        if (wear >= 40)
        {
            results.Add(new DiagnosticFinding(
                Category,
                DiagnosticSeverity.Critical,
                string.Format(Core.Util.Strings.T("diag.battery.wear.title"), wear),
                string.Format(Core.Util.Strings.T("diag.battery.wear.crit_desc"), battery.DesignCapacityMwh, battery.FullChargeCapacityMwh),
                Core.Util.Strings.T("diag.battery.wear.crit_rec"),
                "battery-replace"));
        }
        else if (wear >= 20)
        {
            results.Add(new DiagnosticFinding(
                Category,
                DiagnosticSeverity.Warning,
                string.Format(Core.Util.Strings.T("diag.battery.wear.title"), wear),
                Core.Util.Strings.T("diag.battery.wear.warn_desc"),
                Core.Util.Strings.T("diag.battery.wear.warn_rec")));
        }
        else
        {
            results.Add(new DiagnosticFinding(
                Category,
                DiagnosticSeverity.Ok,
                string.Format(Core.Util.Strings.T("diag.battery.ok.title"), wear),
                Core.Util.Strings.T("diag.battery.ok.desc")));
        }

        return Task.FromResult<IReadOnlyList<DiagnosticFinding>>(results);
    }
}
