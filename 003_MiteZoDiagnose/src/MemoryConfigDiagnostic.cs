using System.Runtime.Versioning;
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;

namespace MiteZo.Diagnose;

[SupportedOSPlatform("windows")]
public sealed class MemoryConfigDiagnostic : IDiagnostic
{
    public DiagnosticCategory Category => DiagnosticCategory.Memory;
    public string DisplayName => throw new NotImplementedException();

    public Task<IReadOnlyList<DiagnosticFinding>> RunAsync(SystemSnapshot snapshot, IReadOnlyList<SensorReading> sensors, CancellationToken ct = default)
        => throw new NotImplementedException();
}
