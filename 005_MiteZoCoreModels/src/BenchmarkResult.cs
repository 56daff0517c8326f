/*
 * Benchmark data: each immutable result holds a score, unit, timing and optional latency
 * percentiles, and a session groups results with an optional system snapshot.
 */
namespace MiteZo.Core.Models;

public sealed record BenchmarkResult(
    BenchmarkKind Kind,
    string SubjectName,
    double Score,
    string Unit,
    TimeSpan Duration,
    DateTime StartedAtUtc,
    string? Notes = null,
    double? LatencyP50Ms = null,
    double? LatencyP95Ms = null,
    double? LatencyP99Ms = null);

public sealed class BenchmarkSession
{
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Set when the session object is created, not when its first benchmark runs.
    /// </summary>
    public DateTime StartedAtUtc { get; init; } = DateTime.UtcNow;
    public List<BenchmarkResult> Results { get; init; } = new();
    public SystemSnapshot? Snapshot { get; init; }
}
