using System.Runtime.Versioning;
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;

namespace MiteZo.Diagnose;

[SupportedOSPlatform("windows")]
public sealed class ThermalDiagnostic : IDiagnostic
{
    public ThermalDiagnostic(double cpuWarnC, double cpuCritC, double gpuWarnC, double gpuCritC) { }
    public DiagnosticCategory Category => DiagnosticCategory.Thermal;
    public string DisplayName => throw new NotImplementedException();

    public Task<IReadOnlyList<DiagnosticFinding>> RunAsync(SystemSnapshot snapshot, IReadOnlyList<SensorReading> sensors, CancellationToken ct = default)
        => throw new NotImplementedException();
}
