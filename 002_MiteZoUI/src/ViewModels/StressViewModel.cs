/*
 * Runs a timed CPU stress test and exposes its live readings, history series and final verdict for
 * binding. StartAsync starts sensor polling and hands the monitor to a StressTestOrchestrator.
 * Each StressSample it reports feeds the current-value properties, the two history collections and
 * the progress bar, and the awaited result's verdict becomes Status. Stop only signals the shared
 * cancellation source, and that cancellation is reported through StartAsync's catch block.
 */
using System.Collections.ObjectModel;
using System.Runtime.Versioning;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiteZo.Core.Models;
using MiteZo.Diagnose;
using MiteZo.UI.Services;

namespace MiteZo.UI.ViewModels;

[SupportedOSPlatform("windows")]
public partial class StressViewModel : ObservableObject
{
    private readonly AppServices _services;
    /// <summary>
    /// Non-null only while a run is in progress: StartAsync creates it, and its finally block
    /// disposes and clears it, so Stop between runs does nothing.
    /// </summary>
    private CancellationTokenSource? _cts;

    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private int _durationSeconds = 60;
    [ObservableProperty] private double _progressPercent;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private StressTestResult? _lastResult;

    [ObservableProperty] private double _currentTempC;
    [ObservableProperty] private double _currentClockMhz;
    [ObservableProperty] private double _currentLoadPercent;
    [ObservableProperty] private double _currentDiskTempC;

    public ObservableCollection<double> TempHistory { get; } = new();
    public ObservableCollection<double> ClockHistory { get; } = new();

    public IAsyncRelayCommand StartCommand { get; }
    public IRelayCommand StopCommand { get; }

    public StressViewModel(AppServices services)
    {
        _services = services;
        Status = Localization.Instance["stress.status_hint"];
        // Keeps the idle hint in the current language, but leaves the running, verdict or error
        // text alone while a run is active.
        Localization.Instance.LanguageChanged += () =>
        {
            if (!IsRunning) Status = Localization.Instance["stress.status_hint"];
        };
        StartCommand = new AsyncRelayCommand(StartAsync, () => !IsRunning);
        StopCommand = new RelayCommand(Stop, () => IsRunning);
    }

    /// <summary>
    /// Both commands' CanExecute delegates read IsRunning, so they must be re-queried whenever it
    /// flips, or the Start and Stop buttons keep their old enabled state.
    /// </summary>
    partial void OnIsRunningChanged(bool value)
    {
        StartCommand.NotifyCanExecuteChanged();
        StopCommand.NotifyCanExecuteChanged();
    }

    private async Task StartAsync()
    {
        IsRunning = true;
        TempHistory.Clear();
        ClockHistory.Clear();
        _cts = new CancellationTokenSource();
        try
        {
            _services.Polling.Start();
            var orchestrator = new StressTestOrchestrator(_services.Monitor);
            // Out-of-range input is clamped rather than rejected: 5 becomes 10 seconds and 900
            // becomes 600.
            var planned = TimeSpan.FromSeconds(Math.Clamp(DurationSeconds, 10, 600));
            Status = string.Format(Localization.Instance["stress.status_running"], (int)planned.TotalSeconds);
            // Progress<T> posts callbacks to the context it was created on, so the bound
            // properties and collections are updated on the UI thread. A missing reading shows as
            // 0 but is not added to the history series.
            var progress = new Progress<StressSample>(s =>
            {
                CurrentTempC = s.CpuTempC ?? 0;
                CurrentClockMhz = s.CpuClockMhz ?? 0;
                CurrentLoadPercent = s.CpuLoadPercent ?? 0;
                CurrentDiskTempC = s.DiskTempC ?? 0;
                if (s.CpuTempC is { } t) TempHistory.Add(t);
                if (s.CpuClockMhz is { } c) ClockHistory.Add(c);
                // ElapsedSeconds can run slightly past the planned duration — clamp the bar to 100%.
                ProgressPercent = Math.Min(100, 100.0 * s.ElapsedSeconds / planned.TotalSeconds);
            });
            LastResult = await orchestrator.RunCpuAsync(planned, progress, _cts.Token);
            Status = LastResult.Verdict;
            // The last sample may stop short of 100%, so a completed run pins the bar; a cancelled
            // or failed run leaves it where it was.
            ProgressPercent = 100;
        }
        catch (OperationCanceledException)
        {
            Status = Localization.Instance["stress.status_stopped"];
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

    private void Stop() => _cts?.Cancel();
}
