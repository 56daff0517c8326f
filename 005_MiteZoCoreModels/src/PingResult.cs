/*
 * Positional records for ping results: each PingResult holds one reply attempt, and PingStatistics
 * gathers a host's counts, loss and timing figures.
 */
using System.Collections.Generic;

namespace MiteZo.Core.Models
{
    public sealed record PingResult(
        string Host,
        bool Success,
        long? RoundtripMs,
        string Status,
        int? Ttl,
        string IpAddress);

    /// <summary>
    /// Samples carries the individual PingResult entries alongside the summary numbers.
    /// </summary>
    public sealed record PingStatistics(
        string Host,
        int Sent,
        int Received,
        double LossPercent,
        double MinMs,
        double AvgMs,
        double MaxMs,
        double JitterMs,
        IReadOnlyList<PingResult> Samples);
}
