/*
 * Measures download throughput by streaming a URL's body in 64 KB reads, timing from the request
 * until the last byte, and converting bytes to a rate. Progress is reported as a fraction when the
 * server sends a content length. Any failure, including cancellation or a non-success status,
 * yields an unsuccessful result with the bytes read so far.
 */
using System.Diagnostics;
using System.Net.Http;
using MiteZo.Core.Models;

namespace MiteZo.Network;

/// <summary>
/// HTTP throughput sample — approximate, not a certified speed test.
/// </summary>
public sealed class SpeedTestService
{
    /// <summary>
    /// The diagnostic engine uses only the first entry.
    /// </summary>
    public static IReadOnlyList<(string Label, string Url, long ExpectedBytes)> DefaultEndpoints { get; set; } =
    [
        ("Cloudflare 10MB", "https://speed.cloudflare.com/__down?bytes=10000000", 10_000_000),
        ("Cloudflare 25MB", "https://speed.cloudflare.com/__down?bytes=25000000", 25_000_000),
    ];

    public async Task<SpeedTestResult> RunAsync(string url, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("MiteZo/0.1");

        // The stopwatch starts after client setup, so only the request and transfer are timed.
        var stopwatch = Stopwatch.StartNew();
        long downloaded = 0;

        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body transfer happens in
            // the read loop and is included in the timing.
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            var expected = response.Content.Headers.ContentLength;
            var buffer = new byte[64 * 1024];
            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            int read;
            while ((read = await stream.ReadAsync(buffer, ct)) > 0)
            {
                downloaded += read;
                // Progress is reported only for a known, positive length: 5,000,000 of 10,000,000
                // bytes reports 0.5.
                if (expected is > 0)
                {
                    progress?.Report((double)downloaded / expected.Value);
                }
            }

            stopwatch.Stop();
            progress?.Report(1.0);
            // The rate is in mebibits per second: 10,000,000 bytes in 4 s is 80,000,000 bits /
            // 1,048,576 ≈ 76.3, then / 4 ≈ 19.07.
            var mbps = downloaded * 8.0 / 1_048_576.0 / stopwatch.Elapsed.TotalSeconds;
            return new SpeedTestResult(url, true, mbps, downloaded, stopwatch.Elapsed);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            return new SpeedTestResult(url, false, 0, downloaded, stopwatch.Elapsed, ex.Message);
        }
    }
}
