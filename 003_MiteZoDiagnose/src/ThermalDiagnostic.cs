/*
 * Splits the sensor readings into a CPU group and a GPU group and takes the highest temperature in
 * each. Each group then gets one Critical, Warning or Ok finding, judged against the thresholds
 * passed to the constructor. The Part records hold each group's string keys and help anchors, so
 * one Grade method serves both groups.
 */
using System.Runtime.Versioning;
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;
using MiteZo.Core.Util;

namespace MiteZo.Diagnose;

/// <summary>
/// Grades the hottest CPU sensor and the hottest GPU sensor against the thresholds (reached = at or
/// above). A part without a temperature sensor gives no finding.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ThermalDiagnostic : IDiagnostic
{
    /// <summary>
    /// Holds localization keys plus help anchors for the Critical and Warning findings; the Ok
    /// finding has neither a recommendation nor an anchor.
    /// </summary>
    private sealed record Part(
        string CritTitle, string CritDesc, string CritRec, string CritAnchor,
        string WarnTitle, string WarnDesc, string WarnRec, string WarnAnchor,
        string OkTitle, string OkDesc);

    private static readonly Part Cpu = new(
        "diag.thermal.cpu_crit.title", "diag.thermal.cpu_crit.desc", "diag.thermal.cpu_crit.rec", "cpu-cooler",
        "diag.thermal.cpu_warn.title", "diag.thermal.cpu_warn.desc", "diag.thermal.cpu_warn.rec", "thermal-paste",
        "diag.thermal.cpu_ok.title", "diag.thermal.cpu_ok.desc");

    /// <summary>
    /// Both GPU findings point to the same anchor, while the CPU warning and the CPU critical point
    /// to different ones.
    /// </summary>
    private static readonly Part Gpu = new(
        "diag.thermal.gpu_crit.title", "diag.thermal.gpu_crit.desc", "diag.thermal.gpu_crit.rec", "gpu-cooler",
        "diag.thermal.gpu_warn.title", "diag.thermal.gpu_warn.desc", "diag.thermal.gpu_warn.rec", "gpu-cooler",
        "diag.thermal.gpu_ok.title", "diag.thermal.gpu_ok.desc");

    private readonly double _cpuWarnC, _cpuCritC, _gpuWarnC, _gpuCritC;

    public ThermalDiagnostic(double cpuWarnC, double cpuCritC, double gpuWarnC, double gpuCritC)
    {
        _cpuWarnC = cpuWarnC;
        _cpuCritC = cpuCritC;
        _gpuWarnC = gpuWarnC;
        _gpuCritC = gpuCritC;
    }

    public DiagnosticCategory Category => DiagnosticCategory.Thermal;
    public string DisplayName => Strings.T("diag.name.thermal");

    public Task<IReadOnlyList<DiagnosticFinding>> RunAsync(SystemSnapshot snapshot, IReadOnlyList<SensorReading> sensors, CancellationToken ct = default)
    {
        var findings = new List<DiagnosticFinding>();
        Grade(sensors.Where(s => s.HardwareKind == HardwareKind.Cpu), Cpu, _cpuWarnC, _cpuCritC, findings);
        // All three GPU vendor kinds form one group, so only the hottest GPU reading among them is
        // graded.
        Grade(sensors.Where(s => s.HardwareKind is HardwareKind.GpuNvidia or HardwareKind.GpuAmd or HardwareKind.GpuIntel), Gpu, _gpuWarnC, _gpuCritC, findings);
        return Task.FromResult<IReadOnlyList<DiagnosticFinding>>(findings);
    }

    private void Grade(IEnumerable<SensorReading> sensors, Part k, double warnC, double critC, List<DiagnosticFinding> findings)
    {
        // Readings without a value are dropped before MaxBy, so hottest is null only when the
        // group has no temperature reading with a value.
        var hottest = sensors.Where(s => s.Kind == SensorKind.Temperature && s.Value.HasValue).MaxBy(s => s.Value);
        if (hottest is null) return;

        double t = hottest.Value!.Value;
        // Critical is tested first. With warn 80 and crit 95, a reading of 95 is Critical, 85 is
        // Warning and 79.9 is Ok. The description gets the hardware name, the temperature and the
        // threshold it is judged against.
        if (t >= critC)
            findings.Add(new DiagnosticFinding(
                Category, DiagnosticSeverity.Critical,
                string.Format(Strings.T(k.CritTitle), t),
                string.Format(Strings.T(k.CritDesc), hottest.HardwareName, t, critC),
                Strings.T(k.CritRec),
                k.CritAnchor));
        else if (t >= warnC)
            findings.Add(new DiagnosticFinding(
                Category, DiagnosticSeverity.Warning,
                string.Format(Strings.T(k.WarnTitle), t),
                string.Format(Strings.T(k.WarnDesc), hottest.HardwareName, t, warnC),
                Strings.T(k.WarnRec),
                k.WarnAnchor));
        else
            findings.Add(new DiagnosticFinding(
                Category, DiagnosticSeverity.Ok,
                string.Format(Strings.T(k.OkTitle), t),
                string.Format(Strings.T(k.OkDesc), hottest.HardwareName, t, warnC)));
    }
}
