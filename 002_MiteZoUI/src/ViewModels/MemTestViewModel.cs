/*
 * Runs a memory integrity test from the UI. StartAsync builds a MemoryIntegrityTest from the bound
 * size and pass count, feeds its progress into ProgressPercent and a localized Status, and stores
 * the outcome in LastResult, whose change refreshes every formatted result text. IsRunning
 * switches which of the two commands is enabled, and _cts ties Stop to the token of the test
 * currently running.
 */
using System.Runtime.Versioning;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiteZo.Benchmark.Memory;
using MiteZo.Core.Models;
using MiteZo.UI.Services;

namespace MiteZo.UI.ViewModels;

[SupportedOSPlatform("windows")]
public partial class MemTestViewModel : ObservableObject
{
    /// <summary>
    /// Set only while a test runs: Stop cancels it, and StartAsync disposes and clears it in
    /// finally.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Each change re-evaluates both commands, so Start is disabled while running and Stop while
    /// idle.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    [NotifyCanExecuteChangedFor(nameof(StopCommand))]
    private bool _isRunning;
    [ObservableProperty] private int _sizeMb = 512;
    [ObservableProperty] private int _passes = 2;
    [ObservableProperty] private double _progressPercent;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ResultTestedText))]
    [NotifyPropertyChangedFor(nameof(ResultPassesText))]
    [NotifyPropertyChangedFor(nameof(ResultErrorsText))]
    [NotifyPropertyChangedFor(nameof(ResultDurationText))]
    [NotifyPropertyChangedFor(nameof(ResultNotesText))]
    private MemoryTestResult? _lastResult;
    [ObservableProperty] private string _status = "";

    public string? ResultTestedText => LastResult == null ? null : FormatBytes(LastResult.BytesTested);
    public string? ResultPassesText => LastResult?.Passes.ToString();
    /// <summary>
    /// Shows "0 (PASS)" whenever Passed is true without reading ErrorCount; otherwise it shows the
    /// count with FAIL.
    /// </summary>
    public string? ResultErrorsText => LastResult == null ? null
        : (LastResult.Passed ? "0 (PASS)" : $"{LastResult.ErrorCount} (FAIL)");
    public string? ResultDurationText => LastResult == null ? null : $"{LastResult.Duration.TotalSeconds:F1} s";
    public string ResultNotesText => LastResult?.Notes ?? "—";

    public MemTestViewModel()
    {
        Status = Localization.Instance["memtest.status_hint"];
        Localization.Instance.LanguageChanged += () =>
        {
            // The hint is re-applied only when idle, so a language switch never replaces a running
            // test's progress text, though it does replace a finished result message.
            if (!IsRunning) Status = Localization.Instance["memtest.status_hint"];
        };
        StartCommand = new AsyncRelayCommand(StartAsync, () => !IsRunning);
        StopCommand = new RelayCommand(Stop, () => IsRunning);
    }

    public IAsyncRelayCommand StartCommand { get; }
    public IRelayCommand StopCommand { get; }

    private async Task StartAsync()
    {
        IsRunning = true;
        ProgressPercent = 0;
        // Clearing this blanks all result texts while the new run is in progress.
        LastResult = null;
        _cts = new CancellationTokenSource();
        try
        {
            var test = new MemoryIntegrityTest(SizeMb, Passes);
            Status = string.Format(Localization.Instance["memtest.status_running"], 0);
            // p is a fraction from 0 to 1; for example 0.375 gives ProgressPercent 37.5 and a
            // status showing 37, since the cast truncates.
            var progress = new Progress<double>(p =>
            {
                ProgressPercent = p * 100.0;
                Status = string.Format(Localization.Instance["memtest.status_running"], (int)(p * 100));
            });
            var result = await test.RunAsync(progress, _cts.Token);
            LastResult = result;
            ProgressPercent = 100;
            var loc = Localization.Instance;
            Status = result.Passed
                ? string.Format(loc["memtest.status_pass"], FormatBytes(result.BytesTested), result.Duration.TotalSeconds)
                : string.Format(loc["memtest.status_fail"], result.ErrorCount);
        }
        catch (OperationCanceledException)
        {
            // Reached after Stop cancels the token; LastResult stays null and the progress bar
            // keeps its last value.
            Status = Localization.Instance["status.cancelled"];
        }
        catch (Exception ex)
        {
            Status = Localization.Instance["status.error"] + ex.Message;
        }
        finally
        {
            IsRunning = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// When no test is running _cts is null, so this does nothing.
    /// </summary>
    private void Stop() => _cts?.Cancel();

    private static string FormatBytes(long bytes)
    {
        // Example: 1610612736 bytes gives "1.5 GB", while 536870912 bytes falls through and gives
        // "512 MB".
        if (bytes >= 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):F1} GB";
        return $"{bytes / (1024.0 * 1024):F0} MB";
    }
}
