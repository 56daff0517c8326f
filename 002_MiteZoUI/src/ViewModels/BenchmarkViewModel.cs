/*
 * Runs hardware benchmarks (CPU primes, memory bandwidth, AES, compression, disk patterns, GPU
 * render) as UI commands: a full ten-test sequence, a quick three-test set, or one test at a time.
 * Every run sets IsRunning, which disables the run commands through CanRun, replaces the
 * cancellation source, and feeds progress through a fresh Progress<double>. Each finished result
 * goes through Record, which reads best and previous scores from the history store before
 * appending to it, then adds the result to Session for export and a BenchmarkResultRow to Results
 * for display. Status text is built from localized strings.
 */
using System.Collections.ObjectModel;
using System.Runtime.Versioning;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiteZo.Benchmark.Cpu;
using MiteZo.Benchmark.Gpu;
using MiteZo.Benchmark.Memory;
using MiteZo.Benchmark.Storage;
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;
using MiteZo.UI.Services;

namespace MiteZo.UI.ViewModels;

[SupportedOSPlatform("windows")]
public partial class BenchmarkViewModel : ExportableViewModel
{
    /// <summary>
    /// Each run command listed here re-queries CanRun when this changes, so all run buttons are
    /// disabled while any benchmark is running.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RunAllCommand))]
    [NotifyCanExecuteChangedFor(nameof(RunQuickCommand))]
    [NotifyCanExecuteChangedFor(nameof(RunCpuSingleCommand))]
    [NotifyCanExecuteChangedFor(nameof(RunCpuMultiCommand))]
    [NotifyCanExecuteChangedFor(nameof(RunMemoryCommand))]
    [NotifyCanExecuteChangedFor(nameof(RunAesCommand))]
    [NotifyCanExecuteChangedFor(nameof(RunCompressionCommand))]
    [NotifyCanExecuteChangedFor(nameof(RunDiskSeqWriteCommand))]
    [NotifyCanExecuteChangedFor(nameof(RunDiskSeqReadCommand))]
    [NotifyCanExecuteChangedFor(nameof(RunDisk4KReadCommand))]
    [NotifyCanExecuteChangedFor(nameof(RunDisk4KWriteCommand))]
    [NotifyCanExecuteChangedFor(nameof(RunGpuCommand))]
    private bool _isRunning;
    /// <summary>
    /// Set from each benchmark's progress reports and reset to 0 when a run ends, whatever its
    /// outcome.
    /// </summary>
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _currentTest = "";
    [ObservableProperty] private string _status = "";

    /// <summary>
    /// Display rows with comparison text, while Session keeps the raw results that export uses.
    /// </summary>
    public ObservableCollection<BenchmarkResultRow> Results { get; } = new();
    public BenchmarkSession Session { get; } = new();

    /// <summary>
    /// Replaced by a new source at the start of every run.
    /// </summary>
    private CancellationTokenSource? _cts;
    private readonly BenchmarkHistoryStore _history = new();

    public BenchmarkViewModel()
    {
        Status = Localization.Instance["bench.status_hint"];
        // Only swaps in the hint when idle, so a running-test status is not overwritten; when
        // idle, any status, including a finished or error message, is replaced by the hint in the
        // new language.
        Localization.Instance.LanguageChanged += () =>
        {
            if (!IsRunning) Status = Localization.Instance["bench.status_hint"];
        };
    }

    protected override string[] GetExportSections() => new[] { "bench" };
    /// <summary>
    /// Returns null until at least one result has been recorded.
    /// </summary>
    protected override BenchmarkSession? GetExportBenchmark() => Session.Results.Count > 0 ? Session : null;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunAllAsync()
    {
        // Ten tests run in this order; each disk test passes null as its second argument and 256
        // MiB (268,435,456 bytes) as its size.
        var tests = new IBenchmark[]
        {
            new CpuPrimeBenchmark(false, 4_000_000),
            new CpuPrimeBenchmark(true, 4_000_000),
            new MemoryBandwidthBenchmark(256, 20),
            new AesEncryptionBenchmark(1024 * 1024, 200),
            new CompressionBenchmark(16 * 1024 * 1024, true),
            new DiskBenchmark(DiskAccessPattern.SequentialWrite, null, 256L * 1024 * 1024),
            new DiskBenchmark(DiskAccessPattern.SequentialRead, null, 256L * 1024 * 1024),
            new DiskBenchmark(DiskAccessPattern.RandomWrite4K, null, 256L * 1024 * 1024),
            new DiskBenchmark(DiskAccessPattern.RandomRead4K, null, 256L * 1024 * 1024),
            new GpuRenderBenchmark()
        };
        await RunSequenceAsync(tests, "bench.status_all_done");
    }

    /// <summary>Runs the given benchmarks one by one with progress tracking and result recording.</summary>
    private async Task RunSequenceAsync(IBenchmark[] tests, string doneStatusKey)
    {
        IsRunning = true;
        _cts = new CancellationTokenSource();
        var errors = new List<string>();
        try
        {
            foreach (var t in tests)
            {
                // Checked before each test, so a cancellation between tests stops the loop before
                // the next one starts.
                _cts.Token.ThrowIfCancellationRequested();
                CurrentTest = t.DisplayName;
                Status = Localization.Instance["status.running"] + t.DisplayName;
                // Progress<T> posts reports to the synchronization context captured when it is
                // created, so the Progress property is set on that context.
                var progress = new Progress<double>(p => Progress = p);
                try
                {
                    Record(await t.RunAsync(progress, _cts.Token));
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so cancellation leaves the loop and reaches the outer handler
                    // instead of being counted as an ordinary failure.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure sets the status and is kept for the final status, and the
                    // sequence moves on to the next test.
                    errors.Add(Status = Localization.Instance["status.error"] + t.DisplayName + ": " + ex.Message);
                }
            }
            // With two failures the status reads like "<error>A: msg · <error>B: msg"; results of
            // tests that succeeded were already recorded.
            Status = errors.Count > 0 ? string.Join(" · ", errors) : Localization.Instance[doneStatusKey];
        }
        catch (OperationCanceledException)
        {
            Status = Localization.Instance["status.cancelled"];
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the commands become available
            // again.
            IsRunning = false;
            Progress = 0;
        }
    }

    private bool CanRun() => !IsRunning;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunQuickAsync()
    {
        // Short versions for a quick comparison.
        var tests = new IBenchmark[]
        {
            new CpuPrimeBenchmark(false, 1_500_000),
            new CpuPrimeBenchmark(true, 1_500_000),
            new MemoryBandwidthBenchmark(128, 10)
        };

        // Unlike RunSequenceAsync, the first non-cancellation failure ends the whole quick set,
        // and its status carries only the exception message, not the test name.
        IsRunning = true;
        _cts = new CancellationTokenSource();

        try
        {
            foreach (var t in tests)
            {
                _cts.Token.ThrowIfCancellationRequested();
                CurrentTest = t.DisplayName;
                Status = Localization.Instance["status.running"] + t.DisplayName;
                var progress = new Progress<double>(p => Progress = p);
                var result = await t.RunAsync(progress, _cts.Token);
                Record(result);
            }
            Status = Localization.Instance["bench.status_quick_done"];
        }
        catch (OperationCanceledException)
        {
            Status = Localization.Instance["status.cancelled"];
        }
        catch (Exception ex)
        {
            Status = Localization.Instance["status.error"] + ex.Message;
        }
        finally
        {
            IsRunning = false;
            Progress = 0;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunCpuSingleAsync() => await RunOne(new CpuPrimeBenchmark(false, 4_000_000));

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunCpuMultiAsync() => await RunOne(new CpuPrimeBenchmark(true, 4_000_000));

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunMemoryAsync() => await RunOne(new MemoryBandwidthBenchmark(256, 20));

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunAesAsync() => await RunOne(new AesEncryptionBenchmark(1024 * 1024, 200));

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunCompressionAsync() => await RunOne(new CompressionBenchmark(16 * 1024 * 1024, true));

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunDiskSeqWriteAsync() => await RunOne(new DiskBenchmark(DiskAccessPattern.SequentialWrite, null, 256L * 1024 * 1024));

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunDiskSeqReadAsync() => await RunOne(new DiskBenchmark(DiskAccessPattern.SequentialRead, null, 256L * 1024 * 1024));

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunDisk4KReadAsync() => await RunOne(new DiskBenchmark(DiskAccessPattern.RandomRead4K, null, 256L * 1024 * 1024));

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunDisk4KWriteAsync() => await RunOne(new DiskBenchmark(DiskAccessPattern.RandomWrite4K, null, 256L * 1024 * 1024));

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunGpuAsync() => await RunOne(new GpuRenderBenchmark());

    /// <summary>
    /// Shared body of the single-test commands: one benchmark, one recorded result, and a status
    /// that shows its score.
    /// </summary>
    private async Task RunOne(IBenchmark bench)
    {
        IsRunning = true;
        _cts = new CancellationTokenSource();
        try
        {
            CurrentTest = bench.DisplayName;
            Status = Localization.Instance["status.running"] + bench.DisplayName;
            var progress = new Progress<double>(p => Progress = p);
            var result = await bench.RunAsync(progress, _cts.Token);
            Record(result);
            // Score is formatted to two decimals, e.g. 1234.567 becomes "1234.57".
            Status = Localization.Instance["bench.status_done"] + $"{bench.DisplayName} → {result.Score:F2} {result.Unit}";
        }
        catch (OperationCanceledException)
        {
            Status = Localization.Instance["status.cancelled"];
        }
        catch (Exception ex)
        {
            Status = Localization.Instance["status.error"] + ex.Message;
        }
        finally
        {
            IsRunning = false;
            Progress = 0;
        }
    }

    /// <summary>
    /// Best and previous are read before Append, so the row compares the new score with earlier
    /// runs of the same kind rather than with itself.
    /// </summary>
    private void Record(BenchmarkResult result)
    {
        // Null here makes the row show "new best".
        var best = _history.GetBest(result.Kind);
        var previous = _history.GetPrevious(result.Kind);
        _history.Append(result);
        Session.Results.Add(result);
        Results.Add(new BenchmarkResultRow(result, best, previous));
    }
}

/// <summary>Pre-computed row with comparison info shown next to a benchmark result.</summary>
public sealed class BenchmarkResultRow(BenchmarkResult r, double? best, double? prev)
{
    public BenchmarkKind Kind => r.Kind;
    public string SubjectName => r.SubjectName;
    public double Score => r.Score;
    public string Unit => r.Unit;
    public TimeSpan Duration => r.Duration;
    public double? LatencyP50Ms => r.LatencyP50Ms;
    public double? LatencyP95Ms => r.LatencyP95Ms;
    public double? LatencyP99Ms => r.LatencyP99Ms;
    public string Notes => r.Notes;

    /// <summary>
    /// Example: best 120, previous 100, score 110 gives pct = 10 and "best 120.0 · +10.0% vs prev";
    /// a score of 90 gives "-10.0%", with the minus coming from the number format.
    /// </summary>
    public string Comparison
    {
        get
        {
            // "new best" is chosen from best being null alone, without looking at the score.
            var bestTxt = best is null ? "new best" : $"best {best:F1}";
            // With no previous run, only the best text is shown.
            if (prev is null) return bestTxt;
            // A previous score of 0 yields 0% instead of dividing by zero, shown as "+0.0%".
            var pct = prev.Value != 0 ? (r.Score - prev.Value) / prev.Value * 100 : 0;
            var sign = pct >= 0 ? "+" : "";
            return $"{bestTxt} · {sign}{pct:F1}% vs prev";
        }
    }
}
