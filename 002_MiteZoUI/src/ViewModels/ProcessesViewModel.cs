/*
 * Shows the running processes in a WPF view. RefreshAsync asks ProcessMonitor for the top TopN
 * processes and wraps each one as a ProcessRowVm in _allRows. ApplyFilter then copies the rows
 * whose name or path match FilterText into the bound Rows collection. While AutoRefreshEnabled is
 * true, a DispatcherTimer repeats the refresh every three seconds. KillCommand ends one process
 * and drops its row, and IsRefreshing decides whether RefreshCommand can run.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiteZo.Core.Models;
using MiteZo.Core.Util;
using MiteZo.Diagnose.Processes;
using MiteZo.UI.Services;

namespace MiteZo.UI.ViewModels;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public partial class ProcessesViewModel : ObservableObject
{
    private readonly ProcessMonitor _monitor = new();
    private readonly DispatcherTimer _autoRefresh;
    private System.Threading.CancellationTokenSource? _cts;
    /// <summary>
    /// Holds the full unfiltered snapshot, and Rows is only its filtered view, so changing the
    /// filter never triggers a new capture.
    /// </summary>
    private List<ProcessRowVm> _allRows = new();

    public ObservableCollection<ProcessRowVm> Rows { get; } = new();

    [ObservableProperty] private int _topN = 50;
    [ObservableProperty] private bool _autoRefreshEnabled;
    [ObservableProperty] private bool _isRefreshing;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _filterText = "";
    [ObservableProperty] private int _totalProcessCount;

    public IAsyncRelayCommand RefreshCommand { get; }
    public IRelayCommand<ProcessRowVm> KillCommand { get; }

    public ProcessesViewModel()
    {
        Status = Localization.Instance["proc.status_hint"];
        Localization.Instance.LanguageChanged += () =>
        {
            // Leaves the status alone while a refresh runs, so the result message of that refresh
            // is not overwritten by the hint.
            if (!IsRefreshing) Status = Localization.Instance["proc.status_hint"];
        };

        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsRefreshing);
        KillCommand = new RelayCommand<ProcessRowVm>(KillProcess);

        _autoRefresh = new DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(3),
        };
        // The tick calls RefreshAsync directly rather than through RefreshCommand, so it runs even
        // while IsRefreshing is true.
        _autoRefresh.Tick += async (_, _) => await RefreshAsync();
    }

    private void ApplyFilter()
    {
        Rows.Clear();
        var filter = FilterText.Trim();
        // An empty or whitespace-only filter shows every row. Otherwise a row matches on a
        // case-insensitive substring of Name or Path, so "chrome" matches "Chrome.exe". Path is
        // never null here because ProcessRowVm turns a missing path into "".
        var filtered = string.IsNullOrEmpty(filter)
            ? _allRows
            : _allRows.Where(r => r.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
                               || r.Path.Contains(filter, StringComparison.OrdinalIgnoreCase));
        foreach (var row in filtered) Rows.Add(row);
    }

    private async Task RefreshAsync()
    {
        IsRefreshing = true;
        // Cancels any capture still running, so an auto-refresh tick that fires while a manual
        // refresh is in flight replaces it, and the older call ends up in the cancelled branch,
        // leaving the status and the busy flag to the newer one.
        _cts?.Cancel();
        // Keeping a local copy lets the catch and finally blocks tell whether this call is still
        // the newest refresh before touching shared state.
        var cts = _cts = new System.Threading.CancellationTokenSource();

        try
        {
            var snap = await _monitor.CaptureAsync(TopN, 400, _cts.Token);
            TotalProcessCount = snap.TotalProcessCount;
            _allRows = snap.Top.Select(r => new ProcessRowVm(r)).ToList();
            ApplyFilter();
            Status = string.Format(Localization.Instance["proc.status_count"],
                snap.TotalProcessCount, snap.Top.Count, DateTime.Now.ToString("HH:mm:ss"));
        }
        catch (OperationCanceledException)
        {
            if (_cts == cts) Status = Localization.Instance["status.cancelled"];
        }
        catch (Exception ex)
        {
            Status = Localization.Instance["status.error"] + ex.Message;
        }
        finally
        {
            if (_cts == cts) IsRefreshing = false;
        }
    }

    private void KillProcess(ProcessRowVm? row)
    {
        if (row == null) return;
        try
        {
            using var proc = Process.GetProcessById(row.Pid);
            proc.Kill(entireProcessTree: false);
            Status = $"Killed: {row.Name} (PID {row.Pid})";
            // Removes the row from both lists, so it stays gone if the filter is reapplied before
            // the next refresh.
            _allRows.Remove(row);
            Rows.Remove(row);
        }
        catch (Exception ex)
        {
            Status = Localization.Instance["status.error"] + ex.Message;
        }
    }

    partial void OnAutoRefreshEnabledChanged(bool value)
    {
        if (value) _autoRefresh.Start();
        else _autoRefresh.Stop();
    }

    /// <summary>
    /// RefreshCommand's can-execute check reads IsRefreshing, so raising CanExecuteChanged here
    /// disables and re-enables the bound refresh control.
    /// </summary>
    partial void OnIsRefreshingChanged(bool value)
    {
        ((AsyncRelayCommand)RefreshCommand).NotifyCanExecuteChanged();
    }

    partial void OnFilterTextChanged(string value) => ApplyFilter();
}

public sealed class ProcessRowVm
{
    public int    Pid        { get; }
    public string Name       { get; }
    public string Memory     { get; }
    public string CpuPercent { get; }
    public int    Threads    { get; }
    public string StartedAt  { get; }
    public string Path       { get; }

    public ProcessRowVm(ProcessRow r)
    {
        Pid        = r.Pid;
        Name       = r.Name;
        // Clamps a negative working set to 0 before the unsigned cast, which would otherwise wrap
        // it to a huge value.
        Memory     = ByteFormat.Human((ulong)Math.Max(0, r.WorkingSetBytes), 2);
        CpuPercent = $"{r.CpuPercent:F1}%";
        Threads    = r.ThreadCount;
        // Shows a dash when the start time is unknown; otherwise it converts the UTC time to local
        // time.
        StartedAt  = r.StartedAtUtc?.ToLocalTime().ToString("MM-dd HH:mm") ?? "—";
        Path       = r.Path ?? "";
    }
}
