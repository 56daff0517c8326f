using System.Diagnostics;
using System.Runtime.Versioning;
using MiteZo.Core.Models;

namespace MiteZo.Benchmark.Memory;

/// <summary>
/// Memory pattern test. Solid, alternating-bit and address-dependent patterns
/// are written and read back across one large block.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class MemoryIntegrityTest
{
    private readonly long _requestedBytes;
    private readonly long _bytes;
    private readonly int _passes;

    /// <param name="sizeMB">Buffer size in MB (16–8192)</param>
    /// <param name="passes">Number of passes over full pattern set (1–20)</param>
    public MemoryIntegrityTest(int sizeMB = 512, int passes = 2)
    {
        // The size is clamped to 16–8192 MB before it is multiplied. The long cast keeps 8192 MB
        // from overflowing int.
        _requestedBytes = (long)Math.Clamp(sizeMB, 16, 8192) * 1024 * 1024;
        // The buffer is further limited to half of the memory the GC reports as available. The
        // note on the result records when this happened.
        _bytes = Math.Min(_requestedBytes, SafeAvailableBytes());
        _passes = Math.Clamp(passes, 1, 20);
    }

    public Task<MemoryTestResult> RunAsync(IProgress<double>? progress = null, CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            long totalBytes = _bytes;
            long sizeBytes = totalBytes;

            var sw = Stopwatch.StartNew();
            // One array holds less than 2 GB, so the block is split into 1 GB chunks: byte i is
            // buf[i >> 30][i & ChunkMask].
            byte[][] buf;
            // An allocation failure is reported as a result rather than thrown. Cancellation still
            // throws.
            try
            {
                buf = new byte[(sizeBytes + ChunkMask) >> 30][];
                for (int c = 0; c < buf.Length; c++) buf[c] = new byte[Math.Min(ChunkMask + 1, sizeBytes - ((long)c << 30))];
            }
            catch (OutOfMemoryException)
            {
                sw.Stop();
                return new MemoryTestResult(0, 0, false, 0, sw.Elapsed, "Allocation failed (insufficient memory).");
            }

            int errors = 0;
            // Each pass makes one step per fixed pattern plus one step for the address pattern.
            // With the defaults that is 2 × 5 = 10 steps.
            int totalSteps = _passes * (Patterns.Length + 1);
            int step = 0;

            for (int pass = 0; pass < _passes; pass++)
            {
                // Fill with each fixed pattern and read back.
                foreach (byte pat in Patterns)
                {
                    ct.ThrowIfCancellationRequested();
                    for (long i = 0; i < sizeBytes; i++) buf[i >> 30][i & ChunkMask] = pat;
                    for (long i = 0; i < sizeBytes; i++)
                    {
                        if (buf[i >> 30][i & ChunkMask] != pat) errors++;
                    }
                    progress?.Report((double)(++step) / totalSteps);
                }

                // Per-pass pattern derived from the address — catches address-line faults.
                ct.ThrowIfCancellationRequested();
                // Multiplying by 31 gives neighbouring bytes different values, and adding the pass
                // number shifts the pattern on every pass. Byte i holds the low 8 bits of
                // i*31+pass.
                for (long i = 0; i < sizeBytes; i++) buf[i >> 30][i & ChunkMask] = (byte)((i * 31) + pass);
                for (long i = 0; i < sizeBytes; i++)
                {
                    if (buf[i >> 30][i & ChunkMask] != (byte)((i * 31) + pass)) errors++;
                }
                progress?.Report((double)(++step) / totalSteps);
            }
            sw.Stop();
            // This keeps the buffer reachable until after timing and verification.
            GC.KeepAlive(buf);

            string? note = _bytes < _requestedBytes ? "Capped to ~50% of available memory." : null;
            return new MemoryTestResult(sizeBytes, _passes, errors == 0, errors, sw.Elapsed, note);
        }, ct);
    }

    private static long SafeAvailableBytes()
    {
        try
        {
            var info = GC.GetGCMemoryInfo();
            long candidate = info.TotalAvailableMemoryBytes;
            // The result is half of the available memory but never below 64 MB. If the figure is
            // unknown or the call throws, 1 GB is assumed.
            if (candidate > 0) return Math.Max(1L << 26, candidate / 2);
        }
        catch { /* fallthrough */ }
        return 1L << 30;
    }

    private const long ChunkMask = (1L << 30) - 1;

    private static readonly byte[] Patterns =
    {
        0x00, 0xFF, 0xAA, 0x55  // solid, inverted, even/odd bits
    };
}
