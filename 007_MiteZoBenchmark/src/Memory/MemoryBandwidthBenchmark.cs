using System.Diagnostics;
using System.Runtime.Versioning;
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;

namespace MiteZo.Benchmark.Memory;

/// <summary>Simple memory copy bandwidth test (reports GB/s copied).</summary>
[SupportedOSPlatform("windows")]
public sealed class MemoryBandwidthBenchmark : IBenchmark
{
    private readonly int _bufferMB;
    private readonly int _iterations;

    public MemoryBandwidthBenchmark(int bufferMB = 256, int iterations = 20)
    {
        // The buffer is at least 16 MB and at least one iteration runs, so the division by elapsed
        // time always has real work behind it. At most 2047 MB fit in one array.
        _bufferMB = Math.Clamp(bufferMB, 16, 2047);
        _iterations = Math.Max(1, iterations);
    }

    public BenchmarkKind Kind => BenchmarkKind.MemoryBandwidth;
    public string DisplayName => "Memory bandwidth (Copy)";

    public Task<BenchmarkResult> RunAsync(IProgress<double>? progress = null, CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            var started = DateTime.UtcNow;
            // The buffer is at most 2047 MB, so this int product does not overflow.
            int bytes = _bufferMB * 1024 * 1024;
            byte[] src = new byte[bytes];
            byte[] dst = new byte[bytes];
            Random.Shared.NextBytes(src);

            var sw = Stopwatch.StartNew();
            for (int i = 0; i < _iterations; i++)
            {
                ct.ThrowIfCancellationRequested();
                Buffer.BlockCopy(src, 0, dst, 0, bytes);
                progress?.Report((double)(i + 1) / _iterations);
            }
            sw.Stop();

            // The total counts the bytes copied, not read plus written. For example, 256 MB × 20 =
            // 5 GB.
            double totalGB = (double)bytes * _iterations / (1024.0 * 1024 * 1024);
            double gbps = totalGB / sw.Elapsed.TotalSeconds;
            return new BenchmarkResult(Kind, "System Memory", gbps, "GB/s", sw.Elapsed, started,
                $"buffer={_bufferMB} MB, iter={_iterations}");
        }, ct);
    }
}
