/*
 * Measures CPU throughput by counting primes up to a bound with trial division, either on one
 * thread or spread over all cores with Parallel.For. RunAsync runs the chosen counter on a
 * thread-pool task and times it with a Stopwatch. It turns the amount of numbers scanned per
 * second into the score and puts the prime count in the notes. Both counters share IsPrime and
 * report progress as a fraction that ends at 1.0.
 */
using System;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;

namespace MiteZo.Benchmark.Cpu;

/// <summary>
/// 用質數搜尋 (試除法) 把 CPU 打滿, 回報完成工作量。
/// kind = SingleCpu (1 條緒) 或 MultiCpu (Parallel 全核心)。
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class CpuPrimeBenchmark : IBenchmark
{
    private readonly bool _multiThread;
    private readonly int _upperBound;

    public CpuPrimeBenchmark(bool multiThread = false, int upperBound = 4_000_000)
    {
        _multiThread = multiThread;
        _upperBound = upperBound;
    }

    public BenchmarkKind Kind => _multiThread ? BenchmarkKind.MultiCpu : BenchmarkKind.SingleCpu;
    public string DisplayName => _multiThread ? "CPU multi-thread (prime search)" : "CPU single-thread (prime search)";

    public Task<BenchmarkResult> RunAsync(IProgress<double>? progress = null, CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            var started = DateTime.UtcNow;
            var sw = Stopwatch.StartNew();

            long primes = _multiThread
                ? CountPrimesParallel(_upperBound, progress, ct)
                : CountPrimesSingle(_upperBound, progress, ct);

            sw.Stop();
            // This is checked after the timer stops, so a cancellation that arrives after the last
            // in-loop poll still throws instead of returning a score.
            ct.ThrowIfCancellationRequested();

            // ops/sec = 每秒處理的數字量 (定義一致即可相互比較, 值越高越好)
            double opsPerSec = _upperBound / sw.Elapsed.TotalSeconds;

            return new BenchmarkResult(
                Kind: Kind,
                SubjectName: Environment.MachineName,
                Score: opsPerSec,
                Unit: "ops/sec",
                Duration: sw.Elapsed,
                StartedAtUtc: started,
                Notes: $"primes<={_upperBound}: {primes}");
        }, ct);
    }

    private static long CountPrimesSingle(int upper, IProgress<double>? progress, CancellationToken ct)
    {
        long count = 0;
        // 進度回報不必每個數字都做, 約 100 次回報足夠平滑
        int step = Math.Max(1, upper / 100);

        for (int n = 2; n <= upper; n++)
        {
            // Cancellation is polled once every 65,536 numbers, which keeps the token check off
            // most iterations.
            if ((n & 0xFFFF) == 0) ct.ThrowIfCancellationRequested();

            if (IsPrime(n)) count++;

            if (progress is not null && n % step == 0)
                progress.Report((double)n / upper);
        }

        progress?.Report(1.0);
        return count;
    }

    private static long CountPrimesParallel(int upper, IProgress<double>? progress, CancellationToken ct)
    {
        int cores = Environment.ProcessorCount;
        long count = 0;
        long completed = 0;

        var options = new ParallelOptions { MaxDegreeOfParallelism = cores, CancellationToken = ct };

        // Numbers finish in no fixed order across threads, so both counters use Interlocked, and
        // progress follows how many are done rather than n.
        Parallel.For(2, upper + 1, options, n =>
        {
            if (IsPrime(n))
                System.Threading.Interlocked.Increment(ref count);

            // 每處理 65536 個回報一次進度
            long done = System.Threading.Interlocked.Increment(ref completed);
            if ((done & 0xFFFF) == 0)
                progress?.Report((double)done / upper);
        });

        progress?.Report(1.0);
        return count;
    }

    /// <summary>試除法: 先判 2、奇偶、再只試到 sqrt(n) 的奇數。</summary>
    private static bool IsPrime(int n)
    {
        if (n < 2) return false;
        if (n == 2) return true;
        if ((n & 1) == 0) return false;

        // The square root is truncated; for n = 49 the limit is 7, so 7 is tried and 49 is
        // rejected.
        int limit = (int)Math.Sqrt(n);
        for (int i = 3; i <= limit; i += 2)
            if (n % i == 0) return false;

        return true;
    }
}
