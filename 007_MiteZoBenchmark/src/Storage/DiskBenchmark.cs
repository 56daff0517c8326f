/*
 * Runs one of four disk tests against a freshly named file in a target directory, which defaults
 * to the user temp path, and deletes the file afterwards whatever the outcome. Sequential write
 * times writing the whole file in 1 MiB blocks. Sequential read and both 4K random tests first
 * build the file with that same routine, without progress, then time only their own pass. The
 * random tests issue at most 10,000 aligned 4 KiB operations at seeded offsets and report IOPS
 * with p50/p95/p99 latencies.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;

namespace MiteZo.Benchmark.Storage;

/// <summary>Disk 1 MB sequential read / 1 MB sequential write / 4 KB random read & write tests.</summary>
[SupportedOSPlatform("windows")]
public sealed class DiskBenchmark : IBenchmark
{
    private readonly DiskAccessPattern _pattern;
    private readonly string _targetDirectory;
    private readonly long _fileSizeBytes;

    public DiskBenchmark(DiskAccessPattern pattern, string? targetDirectory = null, long fileSizeBytes = 256L * 1024 * 1024)
    {
        _pattern = pattern;
        _targetDirectory = targetDirectory ?? Path.GetTempPath();
        _fileSizeBytes = fileSizeBytes;
    }

    /// <summary>
    /// Values other than the three named patterns map to the random-write kind here, while RunAsync
    /// throws NotSupportedException for values outside the four it handles.
    /// </summary>
    public BenchmarkKind Kind => _pattern switch
    {
        DiskAccessPattern.SequentialWrite => BenchmarkKind.DiskSeqWrite,
        DiskAccessPattern.SequentialRead => BenchmarkKind.DiskSeqRead,
        DiskAccessPattern.RandomRead4K => BenchmarkKind.DiskRandomRead4K,
        _ => BenchmarkKind.DiskRandomWrite4K
    };

    public string DisplayName => _pattern switch
    {
        DiskAccessPattern.SequentialRead => "Disk sequential read (1 MB)",
        DiskAccessPattern.SequentialWrite => "Disk sequential write (1 MB)",
        DiskAccessPattern.RandomRead4K => "Disk 4K random read",
        _ => "Disk 4K random write"
    };

    public async Task<BenchmarkResult> RunAsync(IProgress<double>? progress = null, CancellationToken ct = default)
    {
        Directory.CreateDirectory(_targetDirectory);
        // The GUID in N format, 32 hex digits, keeps runs in the same directory from sharing a
        // file.
        string path = Path.Combine(_targetDirectory, $"mitezo_disk_{Guid.NewGuid():N}.tmp");
        var started = DateTime.UtcNow;
        try
        {
            return _pattern switch
            {
                DiskAccessPattern.SequentialWrite => await SeqWriteAsync(path, started, progress, ct),
                DiskAccessPattern.SequentialRead => await SeqReadAsync(path, started, progress, ct),
                DiskAccessPattern.RandomWrite4K => await Random4KWriteAsync(path, started, progress, ct),
                DiskAccessPattern.RandomRead4K => await Random4KReadAsync(path, started, progress, ct),
                _ => throw new NotSupportedException()
            };
        }
        finally
        {
            // Deletion errors are swallowed so that cleanup cannot replace the test's result or
            // its exception.
            try { if (File.Exists(path)) File.Delete(path); } catch { /* best effort */ }
        }
    }

    private async Task<BenchmarkResult> SeqWriteAsync(string path, DateTime started,
        IProgress<double>? progress, CancellationToken ct)
    {
        const int blockSize = 1024 * 1024;
        byte[] buf = new byte[blockSize];
        Random.Shared.NextBytes(buf);

        long written = 0;
        var sw = Stopwatch.StartNew();
        // CreateNew fails if the file already exists. WriteThrough asks the OS to write through
        // its cache, so throughput reflects the device.
        await using (var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            blockSize, FileOptions.WriteThrough))
        {
            while (written < _fileSizeBytes)
            {
                ct.ThrowIfCancellationRequested();
                // The last block may be partial: a 2.5 MiB file is written as 1 MiB, 1 MiB, then
                // 0.5 MiB.
                int toWrite = (int)Math.Min(blockSize, _fileSizeBytes - written);
                await fs.WriteAsync(buf.AsMemory(0, toWrite), ct);
                written += toWrite;
                progress?.Report((double)written / _fileSizeBytes);
            }
            await fs.FlushAsync(ct);
        }
        // The stopwatch stops after the stream is disposed, so the flush and close count toward
        // the time.
        sw.Stop();
        double mb = written / 1024.0 / 1024.0;
        double mbps = mb / sw.Elapsed.TotalSeconds;
        return new BenchmarkResult(Kind, _targetDirectory, mbps, "MB/s", sw.Elapsed, started);
    }

    private async Task<BenchmarkResult> SeqReadAsync(string path, DateTime started,
        IProgress<double>? progress, CancellationToken ct)
    {
        // The result of this preparatory write is discarded. The started time passed along is the
        // one the read test reports.
        await SeqWriteAsync(path, started, null, ct);

        const int blockSize = 1024 * 1024;
        byte[] buf = new byte[blockSize];
        long read = 0;
        var sw = Stopwatch.StartNew();
        await using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None,
            blockSize, FileOptions.SequentialScan))
        {
            int br;
            // ReadAsync returns 0 at end of file, and read sums the bytes actually returned.
            while ((br = await fs.ReadAsync(buf.AsMemory(), ct)) > 0)
            {
                read += br;
                progress?.Report((double)read / _fileSizeBytes);
            }
        }
        sw.Stop();
        double mb = read / 1024.0 / 1024.0;
        return new BenchmarkResult(Kind, _targetDirectory, mb / sw.Elapsed.TotalSeconds, "MB/s", sw.Elapsed, started);
    }

    private async Task<BenchmarkResult> Random4KWriteAsync(string path, DateTime started,
        IProgress<double>? progress, CancellationToken ct)
    {
        await SeqWriteAsync(path, started, null, ct);

        const int blockSize = 4 * 1024;
        byte[] buf = new byte[blockSize];
        Random.Shared.NextBytes(buf);

        // The default 256 MiB file has 65,536 whole blocks, so 10,000 operations run. A file under
        // 4 KiB gives zero blocks and zero operations.
        long blocks = _fileSizeBytes / blockSize;
        // A fixed seed repeats the same offset sequence on every run, and the read and write tests
        // share it.
        var rng = new Random(unchecked((int)0xCAFEF00D));
        int iterations = (int)Math.Min(blocks, 10_000);

        var latencies = new double[iterations];
        var sw = Stopwatch.StartNew();
        await using (var fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None,
            blockSize, FileOptions.WriteThrough | FileOptions.RandomAccess))
        {
            for (int i = 0; i < iterations; i++)
            {
                ct.ThrowIfCancellationRequested();
                // The upper bound is exclusive, so offsets are 4 KiB aligned and the last possible
                // block still lies wholly inside the file.
                long offset = rng.NextInt64(0, blocks) * blockSize;
                fs.Position = offset;
                // Each operation is timed on its own for the percentiles, apart from the overall
                // stopwatch used for IOPS.
                long t0 = Stopwatch.GetTimestamp();
                await fs.WriteAsync(buf.AsMemory(), ct);
                latencies[i] = TicksToMs(Stopwatch.GetTimestamp() - t0);
                if ((i & 0xFF) == 0) progress?.Report((double)i / iterations);
            }
            await fs.FlushAsync(ct);
        }
        sw.Stop();

        double iops = iterations / sw.Elapsed.TotalSeconds;
        var (p50, p95, p99) = ComputePercentiles(latencies);
        return new BenchmarkResult(Kind, _targetDirectory, iops, "IOPS", sw.Elapsed, started,
            $"4K random write, {iterations} ops", p50, p95, p99);
    }

    private async Task<BenchmarkResult> Random4KReadAsync(string path, DateTime started,
        IProgress<double>? progress, CancellationToken ct)
    {
        await SeqWriteAsync(path, started, null, ct);

        const int blockSize = 4 * 1024;
        byte[] buf = new byte[blockSize];

        long blocks = _fileSizeBytes / blockSize;
        var rng = new Random(unchecked((int)0xCAFEF00D));
        int iterations = (int)Math.Min(blocks, 10_000);

        var latencies = new double[iterations];
        var sw = Stopwatch.StartNew();
        await using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None,
            blockSize, FileOptions.RandomAccess))
        {
            for (int i = 0; i < iterations; i++)
            {
                ct.ThrowIfCancellationRequested();
                long offset = rng.NextInt64(0, blocks) * blockSize;
                fs.Position = offset;
                long t0 = Stopwatch.GetTimestamp();
                // ReadExactlyAsync requires all 4096 bytes, which every aligned offset inside the
                // file provides.
                await fs.ReadExactlyAsync(buf.AsMemory(), ct);
                latencies[i] = TicksToMs(Stopwatch.GetTimestamp() - t0);
                if ((i & 0xFF) == 0) progress?.Report((double)i / iterations);
            }
        }
        sw.Stop();
        double iops = iterations / sw.Elapsed.TotalSeconds;
        var (p50, p95, p99) = ComputePercentiles(latencies);
        return new BenchmarkResult(Kind, _targetDirectory, iops, "IOPS", sw.Elapsed, started,
            $"4K random read, {iterations} ops", p50, p95, p99);
    }

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds: at a frequency of 10,000,000, 25,000 ticks are 2.5
    /// ms.
    /// </summary>
    private static double TicksToMs(long ticks) => ticks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;

    /// <summary>Compute p50/p95/p99 from latency data in milliseconds.</summary>
    private static (double p50, double p95, double p99) ComputePercentiles(double[] values)
    {
        // An empty array, as from a file under 4 KiB, yields all zeros instead of indexing into
        // nothing.
        if (values.Length == 0) return (0, 0, 0);
        // Sorting a copy leaves the latency array in operation order.
        var sorted = (double[])values.Clone();
        Array.Sort(sorted);
        return (Percentile(sorted, 50), Percentile(sorted, 95), Percentile(sorted, 99));
    }

    private static double Percentile(double[] sorted, double p)
    {
        // Interpolates linearly between neighbouring ranks. For 10,000 values, p95 gives rank
        // 9499.05, so the result is 0.95 × sorted[9499] + 0.05 × sorted[9500].
        double rank = p / 100.0 * (sorted.Length - 1);
        int lo = (int)rank;
        // Min keeps hi in range when the rank lands on the last index, as with p = 100.
        int hi = Math.Min(lo + 1, sorted.Length - 1);
        double frac = rank - lo;
        return sorted[lo] * (1 - frac) + sorted[hi] * frac;
    }
}
