using MiteZo.Core.Models;

namespace MiteZo.Core.Abstractions;

public interface IBenchmark
{
    BenchmarkKind Kind { get; }
    string DisplayName { get; }
    Task<BenchmarkResult> RunAsync(IProgress<double>? progress = null, CancellationToken ct = default);
}
