/*
 * Measures CPU usage of every running process by reading each one's total processor time, waiting
 * a short interval, and reading it again, then returns the busiest processes. The first pass
 * records a CPU time and timestamp per process ID. The second pass turns the difference into a
 * percentage, collects name, memory, thread count, start time and path, and disposes each process.
 * Processes that exit or deny access are skipped in either pass.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using MiteZo.Core.Models;

namespace MiteZo.Diagnose.Processes;

/// <summary>
/// Captures a one-shot CPU snapshot of all processes by sampling TotalProcessorTime twice.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ProcessMonitor
{
    public async Task<ProcessSnapshot> CaptureAsync(int topN = 20, int sampleIntervalMs = 500, CancellationToken ct = default)
    {
        var processes = Process.GetProcesses();
        var totalCount = processes.Length;

        // First sample
        var firstSample = new Dictionary<int, (TimeSpan Cpu, DateTime Time)>();
        foreach (var p in processes)
        {
            try
            {
                if (p.HasExited) continue;
                firstSample[p.Id] = (p.TotalProcessorTime, DateTime.UtcNow);
            }
            catch { /* access denied, etc. */ }
        }

        // On cancellation every process handle is disposed before rethrowing, since the second
        // loop that normally disposes them never runs.
        try { await Task.Delay(sampleIntervalMs, ct); }
        catch (OperationCanceledException) { foreach (var p in processes) p.Dispose(); throw; }

        var deltas = new List<ProcessRow>(processes.Length);
        foreach (var p in processes)
        {
            try
            {
                if (p.HasExited) continue;
                if (!firstSample.TryGetValue(p.Id, out var before)) continue;
                // Refresh discards cached process information so the values read below reflect the
                // current state.
                p.Refresh();
                var cpuNow = p.TotalProcessorTime;
                var elapsedSec = (DateTime.UtcNow - before.Time).TotalSeconds;
                var cpuDelta = (cpuNow - before.Cpu).TotalSeconds;
                // Example: 0.25 s of CPU over 0.5 s elapsed gives 50%; a multithreaded process on
                // 8 cores can reach 800.
                var pct = elapsedSec > 0 ? (cpuDelta / elapsedSec) * 100.0 : 0.0;
                // CPU percent is per-core; clamp to processor count
                pct = Math.Clamp(pct, 0, Environment.ProcessorCount * 100);

                string? exePath = null;
                try { exePath = p.MainModule?.FileName; } catch { }

                DateTime? startTime = null;
                try { startTime = p.StartTime.ToUniversalTime(); } catch { }

                deltas.Add(new ProcessRow(p.Id, p.ProcessName, p.WorkingSet64, pct, p.Threads.Count, startTime, exePath));
            }
            catch { }
            finally
            {
                // This runs even after a skip or exception, so every handle reaching this loop is
                // released.
                try { p.Dispose(); } catch { }
            }
        }

        // Busiest first; ties fall back to larger working set.
        deltas.Sort((a, b) =>
        {
            var cmp = b.CpuPercent.CompareTo(a.CpuPercent);
            return cmp != 0 ? cmp : b.WorkingSetBytes.CompareTo(a.WorkingSetBytes);
        });

        // TotalProcessCount counts every process found, including ones skipped above, and Math.Max
        // keeps at least one row when topN is zero or negative.
        return new ProcessSnapshot
        {
            TotalProcessCount = totalCount,
            Top = deltas.Take(Math.Max(1, topN)).ToList(),
        };
    }
}
