/*
 * View model for a sleep and power troubleshooting page. Running a scan asks the
 * SleepTroubleshooter for a report, fills the findings with the most severe first, fills the
 * recommended fixes, and builds a summary line. Fixes are then applied one at a time, and each
 * successful one drops out of the list. The shared IsBusy flag turns the scan and fix commands off
 * while either is running. The page can also open the sleep study report and relaunch the app as
 * administrator.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiteZo.Core.Models;
using MiteZo.Diagnose.Power;
using MiteZo.UI.Services;

namespace MiteZo.UI.ViewModels;

[SupportedOSPlatform("windows")]
public partial class PowerFixViewModel : ObservableObject
{
    private readonly SleepTroubleshooter _tool = new();

    public bool IsElevated => AdminRights.IsElevated;
    public bool NeedsAdmin => !AdminRights.IsElevated;

    public PowerFixViewModel()
    {
        Status = Localization.Instance["power.status_hint"];
        Localization.Instance.LanguageChanged += () =>
        {
            // When the language changes, the hint is only re-translated while idle and before any
            // run, so a result or error message is not overwritten.
            if (!IsBusy && !HasRun) Status = Localization.Instance["power.status_hint"];
        };
        RunCommand = new AsyncRelayCommand(RunAsync, () => !IsBusy);
        ApplyFixCommand = new AsyncRelayCommand<SleepFix?>(ApplyFixAsync, _ => !IsBusy);
        // Enabled only once a report path exists; OnSleepStudyPathChanged re-queries this whenever
        // the path is set.
        OpenSleepStudyCommand = new RelayCommand(OpenSleepStudy, () => !string.IsNullOrEmpty(SleepStudyPath));
        RestartAsAdminCommand = new RelayCommand(() => AdminRights.RelaunchAsAdmin());
    }

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _hasRun;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private string? _sleepStudyPath;
    [ObservableProperty] private bool _includeSleepStudy = true;

    public ObservableCollection<DiagnosticFinding> Findings { get; } = new();
    public ObservableCollection<SleepFix> Fixes { get; } = new();

    public IAsyncRelayCommand RunCommand { get; }
    public IAsyncRelayCommand<SleepFix?> ApplyFixCommand { get; }
    public IRelayCommand OpenSleepStudyCommand { get; }
    public IRelayCommand RestartAsAdminCommand { get; }

    /// <summary>
    /// Without these notifications, the bound buttons would keep a stale enabled state after IsBusy
    /// flips.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        RunCommand.NotifyCanExecuteChanged();
        ApplyFixCommand.NotifyCanExecuteChanged();
    }

    partial void OnSleepStudyPathChanged(string? value) => OpenSleepStudyCommand.NotifyCanExecuteChanged();

    private async Task RunAsync()
    {
        IsBusy = true;
        // The lists are cleared before collection, so a failed run leaves them empty while HasRun
        // keeps its earlier value.
        Findings.Clear();
        Fixes.Clear();
        Status = Localization.Instance["power.status_running"];
        try
        {
            var r = await _tool.CollectAsync(IncludeSleepStudy);
            foreach (var f in r.Findings.OrderByDescending(f => f.Severity)) Findings.Add(f);
            foreach (var fix in r.RecommendedFixes) Fixes.Add(fix);
            SleepStudyPath = r.SleepStudyReportPath;
            Summary = BuildSummary(r);
            var lg = Localization.Instance;
            // With 3 fixes, the count 3 is formatted into the done message; zero fixes shows the
            // clean message instead.
            Status = Fixes.Count == 0 ? lg["power.status_clean"] : string.Format(lg["power.status_done"], Fixes.Count);
            HasRun = true;
        }
        catch (Exception ex)
        {
            Status = Localization.Instance["status.error"] + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ApplyFixAsync(SleepFix? fix)
    {
        if (fix is null) return;
        IsBusy = true;
        try
        {
            var result = await _tool.ApplyFixAsync(fix);
            Status = (result.Success ? "✓ " : "✗ ") + result.Message;
            // A failed fix stays in the list so it can be retried.
            if (result.Success) Fixes.Remove(fix);
        }
        catch (Exception ex)
        {
            Status = Localization.Instance["status.error"] + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void OpenSleepStudy()
    {
        if (string.IsNullOrEmpty(SleepStudyPath)) return;
        // Any failure to launch the report is ignored, and Status is left unchanged.
        try { Process.Start(new ProcessStartInfo { FileName = SleepStudyPath, UseShellExecute = true }); } catch { }
    }

    private static string BuildSummary(SleepReport r)
    {
        var lg = Localization.Instance;
        // An empty state list shows a dash; Modern Standby takes precedence over S3 when both are
        // reported.
        var states = r.AvailableSleepStates.Count > 0 ? string.Join(", ", r.AvailableSleepStates) : "—";
        var active = r.UsesModernStandby ? "Modern Standby (S0)" : (r.SupportsS3 ? "S3" : "—");
        var fast = r.FastStartupEnabled ? lg["power.on"] : lg["power.off"];
        return string.Format(lg["power.summary_fmt"], states, active, fast);
    }
}
