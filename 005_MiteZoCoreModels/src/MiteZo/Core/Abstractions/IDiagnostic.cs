using MiteZo.Core.Models;

namespace MiteZo.Core.Abstractions;

public interface IDiagnostic
{
    DiagnosticCategory Category { get; }
    string DisplayName { get; }
    Task<IReadOnlyList<DiagnosticFinding>> RunAsync(SystemSnapshot snapshot, IReadOnlyList<SensorReading> sensors, CancellationToken ct = default);
}
