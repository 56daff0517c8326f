using MiteZo.Core.Models;

namespace MiteZo.Core.Abstractions;

public interface IReportExporter
{
    string FormatName { get; }
    string FileExtension { get; }
    Task ExportAsync(
        Stream output,
        SystemSnapshot snapshot,
        IReadOnlyList<SensorReading> sensors,
        BenchmarkSession? bench = null,
        DiagnosticReport? diag = null,
        CancellationToken ct = default);
}
