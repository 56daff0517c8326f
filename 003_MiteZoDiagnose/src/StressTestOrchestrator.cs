/*
 * Runs a timed CPU load test and turns its measurements into a result. RunCpuAsync starts one
 * busy-loop task per logical processor. Once a second it calls TakeSample, which reads the shared
 * IHardwareMonitor and reduces the readings to a single CPU temperature, load, clock and power
 * value plus a disk temperature. When the deadline passes or the caller cancels, the workers are
 * cancelled and awaited, and BuildVerdict derives peaks, an average, a throttling flag and a text
 * verdict from the collected samples.
 */
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;
using System.Diagnostics;
using System.Runtime.Versioning;

namespace MiteZo.Diagnose;

/// <summary>
/// Runs a controlled CPU stress test: spawns one worker per logical core
/// executing a tight floating-point loop, while sampling temperatures and
/// clocks at 1 Hz through the supplied IHardwareMonitor. Reports back a
/// per-sample progress stream and a final verdict.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class StressTestOrchestrator
{
    /// <summary>
    /// Queried once per sample, and its Read result is the only sensor source for the test.
    /// </summary>
    private readonly IHardwareMonitor _monitor;

    public StressTestOrchestrator(IHardwareMonitor monitor) => _monitor = monitor;

    public async Task<StressTestResult> RunCpuAsync(
        TimeSpan duration,
        IProgress<StressSample>? sampleProgress = null,
        CancellationToken ct = default)
    {
        var samples = new List<StressSample>();
        var sw = Stopwatch.StartNew();
        // The wall-clock deadline decides how long sampling lasts, while the stopwatch supplies
        // the elapsed seconds in each sample and the actual duration reported.
        var deadline = DateTime.UtcNow + duration;

        int workers = Environment.ProcessorCount;
        // Linked to the caller's token, so a caller cancellation stops the workers too. The
        // finally block cancels it directly when sampling ends normally.
        using var workerCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // Spin up worker tasks that burn CPU until cancelled.
        var workerTasks = new Task[workers];
        for (int i = 0; i < workers; i++)
        {
            // Each task runs BurnLoop until workerCts is cancelled. Passing the token to Task.Run
            // as well means a task not yet started when cancellation arrives never starts.
            workerTasks[i] = Task.Run(() => BurnLoop(workerCts.Token), workerCts.Token);
        }

        bool aborted = false;
        try
        {
            // The deadline is checked before each one-second wait, so the last sample can land up
            // to a second past it. A 10-second run yields about 10 samples.
            while (DateTime.UtcNow < deadline)
            {
                ct.ThrowIfCancellationRequested();
                // Cancellation during the wait throws OperationCanceledException. That ends
                // sampling, marks the run aborted and keeps the samples taken so far.
                await Task.Delay(1000, ct);
                var s = TakeSample(sw.Elapsed.TotalSeconds);
                samples.Add(s);
                sampleProgress?.Report(s);
            }
        }
        catch (OperationCanceledException)
        {
            aborted = true;
        }
        finally
        {
            // Workers are cancelled and awaited before the method returns, so no busy loop
            // outlives this call.
            workerCts.Cancel();
            try { await Task.WhenAll(workerTasks); } catch { /* swallow worker cancellation */ }
            sw.Stop();
        }

        // The verdict is built for aborted runs as well, from whatever samples were collected.
        return BuildVerdict(samples, duration, sw.Elapsed, aborted);
    }

    private StressSample TakeSample(double elapsedSeconds)
    {
        var readings = _monitor.Read();

        // CPU package temp: prefer AMD Tdie / Intel Package, fall back to max CPU temp.
        var cpuTempList = readings
            .Where(r => r.HardwareKind == HardwareKind.Cpu && r.Kind == SensorKind.Temperature && r.Value is not null)
            .ToList();
        // A sensor whose name contains Package or Tdie wins. Otherwise the hottest CPU temperature
        // is used, and with no CPU temperatures the value is null.
        double? cpuTemp = cpuTempList
            .FirstOrDefault(t => t.Name.Contains("Package", StringComparison.OrdinalIgnoreCase)
                              || t.Name.Contains("Tdie", StringComparison.OrdinalIgnoreCase))?.Value
            ?? (cpuTempList.Count > 0 ? cpuTempList.Max(t => t.Value!.Value) : null);

        // Null when no CPU load sensor name contains Total.
        var cpuLoad = readings
            .FirstOrDefault(r => r.HardwareKind == HardwareKind.Cpu && r.Kind == SensorKind.Load && r.Name.Contains("Total", StringComparison.OrdinalIgnoreCase))?.Value;

        var coreClocks = readings
            .Where(r => r.HardwareKind == HardwareKind.Cpu && r.Kind == SensorKind.Clock && r.Name.StartsWith("Core", StringComparison.OrdinalIgnoreCase) && r.Value is not null && !double.IsNaN(r.Value.Value))
            .ToList();
        // The fastest core clock is reported, with NaN readings dropped before the maximum is
        // taken.
        double? cpuClock = coreClocks.Count > 0 ? coreClocks.Max(c => c.Value!.Value) : null;

        var cpuPower = readings
            .FirstOrDefault(r => r.HardwareKind == HardwareKind.Cpu && r.Kind == SensorKind.Power && r.Name.Contains("Package", StringComparison.OrdinalIgnoreCase))?.Value;

        // Storage temperature: hottest storage sensor.
        var diskTempList = readings
            .Where(r => r.HardwareKind == HardwareKind.Storage && r.Kind == SensorKind.Temperature && r.Value is not null)
            .ToList();
        double? diskTemp = diskTempList.Count > 0 ? diskTempList.Max(t => t.Value!.Value) : null;

        return new StressSample(DateTime.UtcNow, elapsedSeconds,
                                cpuTemp, cpuLoad, cpuClock, cpuPower, diskTemp);
    }

    /// <summary>Pure FP loop that keeps one core busy until cancelled.</summary>
    private static void BurnLoop(CancellationToken ct)
    {
        double x = 1.000123;
        while (!ct.IsCancellationRequested)
        {
            // Run a chunk of iterations before checking cancellation to avoid
            // overhead from the cancellation check inside the tight loop.
            for (int i = 0; i < 1_000_000; i++)
            {
                x = (x * 1.000017) + 0.0001;
                // Resetting once x passes 1e9 keeps the value bounded however long the loop runs.
                if (x > 1e9) x = 1.000123;
            }
        }
        // Uses x after the loop so the computed value is consumed.
        GC.KeepAlive(x);
    }

    private static StressTestResult BuildVerdict(List<StressSample> samples, TimeSpan planned, TimeSpan actual, bool aborted)
    {
        // With no samples, only the durations, the abort flag and a short verdict are filled in.
        if (samples.Count == 0)
        {
            return new StressTestResult
            {
                PlannedDuration = planned,
                ActualDuration = actual,
                Aborted = aborted,
                Verdict = aborted ? "Cancelled by user" : "No samples collected",
            };
        }

        var temps = samples.Where(s => s.CpuTempC is not null).Select(s => s.CpuTempC!.Value).ToList();
        var clocks = samples.Where(s => s.CpuClockMhz is not null).Select(s => s.CpuClockMhz!.Value).ToList();
        var diskTemps = samples.Where(s => s.DiskTempC is not null).Select(s => s.DiskTempC!.Value).ToList();

        double? peakDisk = diskTemps.Count > 0 ? diskTemps.Max() : null;
        // A peak storage temperature of 70 °C or more flags disk risk. With no storage readings
        // peakDisk is null and the flag is false.
        bool diskRisk = peakDisk is { } pd && pd >= 70;

        double? maxTemp = temps.Count > 0 ? temps.Max() : null;
        double? avgTemp = temps.Count > 0 ? temps.Average() : null;
        double? maxClock = clocks.Count > 0 ? clocks.Max() : null;

        // Thermal throttling heuristic: compare the late-run clock minimum (taken
        // from samples at ≥ 80 °C) to the early peak. A drop of 15% or more below
        // the early max is a strong indicator of throttling.
        double? minClockLate = null;
        bool throttled = false;
        // Eight or more samples give an early window of at least two. For 60 samples, the early
        // window is samples 0 to 14 and the late window starts at sample 30.
        if (samples.Count >= 8 && clocks.Count > 0)
        {
            int firstQuarter = samples.Count / 4;
            int secondHalfStart = samples.Count / 2;
            var earlyClocks = samples.Take(firstQuarter).Where(s => s.CpuClockMhz is not null).Select(s => s.CpuClockMhz!.Value).ToList();
            var lateClocks = samples.Skip(secondHalfStart).Where(s => s.CpuClockMhz is not null && s.CpuTempC is not null && s.CpuTempC!.Value >= 80).Select(s => s.CpuClockMhz!.Value).ToList();
            if (earlyClocks.Count > 0 && lateClocks.Count > 0)
            {
                double earlyMax = earlyClocks.Max();
                double late = lateClocks.Min();
                minClockLate = late;
                // Throttled when the late minimum is at most 85% of the early maximum. An early
                // peak of 4500 MHz gives a limit of 3825, so a late 3800 MHz counts; zero clock
                // readings never count.
                if (late > 0 && late <= earlyMax * 0.85) throttled = true;
            }
        }

        string verdict;
        // Verdicts are tried in order (cancelled, throttled, peak at least 95 °C, peak at least 85
        // °C, then stable), and the first match wins.
        if (aborted) verdict = "Cancelled by user";
        else if (throttled) verdict = $"Thermal throttling detected — clock dropped ~15%+ below early peak under load (peak {maxTemp:F1}°C)";
        else if (maxTemp is { } t && t >= 95) verdict = $"No clock drop, but peak temperature is dangerous ({t:F1}°C)";
        else if (maxTemp is { } t2 && t2 >= 85) verdict = $"No clock drop, peak temperature somewhat high ({t2:F1}°C)";
        else verdict = $"Stable operation (peak {maxTemp:F1}°C, avg {avgTemp:F1}°C)";

        // The disk note is appended to whichever verdict was chosen, including the cancelled one.
        if (diskRisk)
            verdict += $" · Disk thermal throttling risk (peak {peakDisk:F1}°C)";

        // Samples and the temperature and clock statistics are set only here, not in the
        // empty-sample result above.
        return new StressTestResult
        {
            PlannedDuration = planned,
            ActualDuration = actual,
            Samples = samples,
            PeakTempC = maxTemp,
            AverageTempC = avgTemp,
            MaxClockMhz = maxClock,
            MinClockUnderLoadMhz = minClockLate,
            ThermalThrottlingDetected = throttled,
            Verdict = verdict,
            Aborted = aborted,
            PeakDiskTempC = peakDisk,
            DiskThrottlingRisk = diskRisk,
        };
    }
}
