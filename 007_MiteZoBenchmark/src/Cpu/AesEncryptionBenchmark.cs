/*
 * Measures AES-256-GCM encryption speed. A random 32-byte key, a 12-byte nonce and a plaintext
 * buffer are prepared on a pool thread, and the buffer is then encrypted a set number of times.
 * Only that loop is timed, and it is turned into a megabytes-per-second result.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;

namespace MiteZo.Benchmark.Cpu;

/// <summary>
/// AES-256-GCM encryption throughput.
/// The buffer is encrypted repeatedly; nothing is decrypted.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AesEncryptionBenchmark : IBenchmark
{
    private readonly int _bufferSizeBytes;
    private readonly int _iterations;

    public AesEncryptionBenchmark(int bufferSizeBytes = 1024 * 1024, int iterations = 200)
    {
        _bufferSizeBytes = bufferSizeBytes;
        _iterations = iterations;
    }

    public BenchmarkKind Kind => BenchmarkKind.CpuAes;
    public string DisplayName => "CPU AES-256-GCM throughput";

    public Task<BenchmarkResult> RunAsync(IProgress<double>? progress = null, CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            var started = DateTime.UtcNow;
            byte[] key = new byte[32];
            byte[] nonce = new byte[12];
            RandomNumberGenerator.Fill(key);
            RandomNumberGenerator.Fill(nonce);

            byte[] plaintext = new byte[_bufferSizeBytes];
            RandomNumberGenerator.Fill(plaintext);
            byte[] ciphertext = new byte[_bufferSizeBytes];
            byte[] tag = new byte[16];

            // A 32-byte key selects AES-256. The 16 passed here is the tag length in bytes,
            // matching the tag buffer.
            using var aes = new AesGcm(key, 16 /* tag size */);

            var sw = Stopwatch.StartNew();
            long bytes = 0;
            for (int i = 0; i < _iterations; i++)
            {
                ct.ThrowIfCancellationRequested();
                aes.Encrypt(nonce, plaintext, ciphertext, tag);
                bytes += plaintext.Length;
                // Reports on every 16th iteration. With 200 iterations the last in-loop report is
                // 192/200 = 0.96, before the final 1.0.
                if (progress != null && (i & 0xF) == 0)
                    progress.Report((double)i / _iterations);
            }
            sw.Stop();
            progress?.Report(1.0);

            // MB means 1024×1024 bytes: 200 buffers of 1 MiB encrypted in 0.5 s give 400 MB/s.
            double mbps = bytes / 1024.0 / 1024.0 / sw.Elapsed.TotalSeconds;
            return new BenchmarkResult(Kind, "AES-256-GCM", mbps, "MB/s", sw.Elapsed, started,
                $"buf={_bufferSizeBytes / 1024} KB, iter={_iterations}");
        }, ct);
    }
}
