/*
 * Runs an XPath query over the System log with ReverseDirection set, so records arrive newest
 * first. Reading stops at the first record older than cutoff or once max results are mapped.
 * Records without a timestamp are skipped, and each record is disposed after use.
 */
using System.Diagnostics.Eventing.Reader;
using System.Runtime.Versioning;

namespace MiteZo.Diagnose;

/// <summary>
/// Reads the System event log newest first, stopping at the cutoff or after max records.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class SystemLog
{
    public static List<T> Read<T>(string xpath, DateTime cutoff, int max, Func<EventRecord, T> map, CancellationToken ct)
    {
        var list = new List<T>();
        var query = new EventLogQuery("System", PathType.LogName, xpath) { ReverseDirection = true };
        using var reader = new EventLogReader(query);
        for (var ev = reader.ReadEvent(); ev != null && list.Count < max; ev = reader.ReadEvent())
        {
            using (ev)
            {
                ct.ThrowIfCancellationRequested();
                if (ev.TimeCreated is not { } t) continue;
                if (t < cutoff) break;
                list.Add(map(ev));
            }
        }
        return list;
    }
}
