/*
 * Measures DEFLATE compression speed on a generated buffer that is half counter pattern and half
 * random bytes. It runs once on one thread, or once per logical processor in parallel with every
 * worker reading the same input. Compressed output goes to memory and is discarded, and the result
 * is total input megabytes divided by wall-clock time.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.Versioning;
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;

namespace MiteZo.Benchmark.Cpu;

/// <summary>
/// DEFLATE compression throughput. Single-threaded runs one compressor;
/// multi-threaded runs one independent compressor per logical processor.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class CompressionBenchmark : IBenchmark
{
    private readonly int _bufferSizeBytes;
    private readonly bool _multiThread;

    public CompressionBenchmark(int bufferSizeBytes = 16 * 1024 * 1024, bool multiThread = true)
    {
        _bufferSizeBytes = bufferSizeBytes;
        _multiThread = multiThread;
    }

    public BenchmarkKind Kind => _multiThread ? BenchmarkKind.CpuCompressMt : BenchmarkKind.CpuCompressSt;
    public string DisplayName => _multiThread ? "CPU compression (Deflate, MT)" : "CPU compression (Deflate, ST)";

    public Task<BenchmarkResult> RunAsync(IProgress<double>? progress = null, CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            var started = DateTime.UtcNow;
            byte[] data = MakeSemiCompressibleBuffer(_bufferSizeBytes);

            // In multi-thread mode the worker count equals the logical processor count, and each
            // worker compresses the whole buffer.
            int workers = _multiThread ? Environment.ProcessorCount : 1;
            var sw = Stopwatch.StartNew();
            if (workers == 1)
            {
                CompressOnce(data, ct);
                progress?.Report(1.0);
            }
            else
            {
                int completed = 0;
                Parallel.For(0, workers,
                    new ParallelOptions { MaxDegreeOfParallelism = workers, CancellationToken = ct },
                    _ =>
                    {
                        CompressOnce(data, ct);
                        // Workers finish concurrently, so the count is advanced atomically and
                        // each report carries the fraction of workers done.
                        int done = Interlocked.Increment(ref completed);
                        progress?.Report((double)done / workers);
                    });
            }
            sw.Stop();

            // The long cast keeps the product from overflowing int; for example, a 16 MiB buffer
            // times 128 workers is 2 GiB.
            double totalBytes = (long)data.Length * workers;
            double mbps = totalBytes / 1024.0 / 1024.0 / sw.Elapsed.TotalSeconds;
            return new BenchmarkResult(Kind, _multiThread ? "Deflate (multi-thread)" : "Deflate (single-thread)",
                mbps, "MB/s", sw.Elapsed, started,
                $"buf={_bufferSizeBytes / 1048576} MB, workers={workers}");
        }, ct);
    }

    private static void CompressOnce(byte[] data, CancellationToken ct)
    {
        using var ms = new MemoryStream(data.Length);
        // The deflate stream is disposed when CompressOnce returns, which finishes the compressed
        // output, so that final work falls inside the timed region. With leaveOpen false it also
        // disposes the memory stream.
        using var ds = new DeflateStream(ms, CompressionLevel.Optimal, leaveOpen: false);
        const int chunk = 64 * 1024;
        int off = 0;
        while (off < data.Length)
        {
            ct.ThrowIfCancellationRequested();
            // The last chunk may be short: a 100 KB buffer is written as 64 KB, then 36 KB.
            int n = Math.Min(chunk, data.Length - off);
            ds.Write(data, off, n);
            off += n;
        }
    }

    /// <summary>Generates a buffer that is half patterned and half random.</summary>
    private static byte[] MakeSemiCompressibleBuffer(int size)
    {
        byte[] buf = new byte[size];
        // A fixed seed makes the buffer, and so the compression work, the same on every run.
        var rnd = new Random(0xBEEF);
        for (int i = 0; i < size; i++)
        {
            // First 32 bytes of every 64 follow a counter pattern, the rest are random
            buf[i] = (i % 64) < 32 ? (byte)(i & 0xFF) : (byte)rnd.Next(256);
        }
        return buf;
    }
}
