/*
 * Sends ICMP echoes to hosts and reduces each host's samples to loss, minimum, average and maximum
 * round trip, and jitter. PingHostAsync pings one host sequentially, 150 ms apart.
 * PingMultipleAsync starts one such run per host and awaits them all, so the hosts are measured
 * concurrently.
 */
using System.Net.NetworkInformation;
using MiteZo.Core.Models;

namespace MiteZo.Network;

public sealed class PingService
{
    public static IReadOnlyList<string> DefaultTargets { get; set; } =
    [
        "8.8.8.8", "1.1.1.1", "kakao.com", "naver.com",
    ];

    public async Task<PingStatistics> PingHostAsync(string host, int count = 4, int timeoutMs = 2000, CancellationToken ct = default)
    {
        var samples = new List<PingResult>(count);
        // One Ping instance is reused for every send to this host and is disposed when the method
        // returns.
        using var ping = new System.Net.NetworkInformation.Ping();

        for (var i = 0; i < count; i++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // The token is not given to the send, so cancellation is noticed only at the loop
                // check or during the delay.
                var reply = await ping.SendPingAsync(host, timeoutMs);
                samples.Add(new PingResult(
                    host,
                    reply.Status == IPStatus.Success,
                    reply.Status == IPStatus.Success ? reply.RoundtripTime : null,
                    reply.Status.ToString(),
                    reply.Options?.Ttl,
                    reply.Address?.ToString()));
            }
            catch (Exception ex)
            {
                // Exceptions from the send count as lost samples, labelled with the exception type
                // name instead of a reply status.
                samples.Add(new PingResult(host, false, null, ex.GetType().Name, null, null));
            }

            // No delay follows the last send.
            if (i < count - 1)
            {
                await Task.Delay(150, ct);
            }
        }

        var successful = samples.Where(s => s.Success && s.RoundtripMs.HasValue).Select(s => s.RoundtripMs!.Value).ToList();
        // With no successful replies, min, max and average are reported as 0.
        var min = successful.Count > 0 ? successful.Min() : 0;
        var max = successful.Count > 0 ? successful.Max() : 0;
        var avg = successful.Count > 0 ? successful.Average() : 0;
        double jitter = 0;
        if (successful.Count >= 2)
        {
            double sum = 0;
            for (var i = 1; i < successful.Count; i++)
            {
                // Jitter is the mean absolute difference between consecutive successful round
                // trips in send order: 10, 14, 11 ms gives (4 + 3) / 2 = 3.5 ms.
                sum += Math.Abs(successful[i] - successful[i - 1]);
            }
            jitter = sum / (successful.Count - 1);
        }

        // Failed samples as a percentage of all samples, for example 1 failure out of 4 sends
        // gives 25.
        var loss = samples.Count == 0 ? 0 : 100.0 * (samples.Count - successful.Count) / samples.Count;
        return new PingStatistics(host, samples.Count, successful.Count, loss, min, avg, max, jitter, samples);
    }

    public async Task<List<PingStatistics>> PingMultipleAsync(IEnumerable<string> hosts, int count = 4, CancellationToken ct = default)
    {
        // ToList starts every host's run before WhenAll, and the results keep the order of the
        // hosts.
        var tasks = hosts.Select(h => PingHostAsync(h, count, 2000, ct)).ToList();
        var results = await Task.WhenAll(tasks);
        return results.ToList();
    }
}
