/*
 * Checks game compatibility against a system snapshot and lists the results, highest verdict value
 * first, with a summary of how many run, are blocked or fall outside both groups. RunAsync uses
 * the cached snapshot, or captures one if none is cached, fills Results and then writes Summary.
 * IsRunning disables RunCommand during a run. While idle, a language change resets Summary to the
 * hint text, including a finished result summary.
 */
using System.Collections.ObjectModel;
using System.Runtime.Versioning;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiteZo.Core.Models;
using MiteZo.Diagnose.Games;
using MiteZo.UI.Services;

namespace MiteZo.UI.ViewModels;

[SupportedOSPlatform("windows")]
public partial class GamesViewModel : ObservableObject
{
    private readonly AppServices _services;

    public ObservableCollection<GameCompatibilityResult> Results { get; } = new();
    public IAsyncRelayCommand RunCommand { get; }

    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private string _summary = "";

    public GamesViewModel(AppServices services)
    {
        _services = services;
        Summary = Localization.Instance["games.status_hint"];
        Localization.Instance.LanguageChanged += () =>
        {
            if (!IsRunning) Summary = Localization.Instance["games.status_hint"];
        };
        RunCommand = new AsyncRelayCommand(RunAsync, () => !IsRunning);
    }

    /// <summary>
    /// Re-evaluates the command's CanExecute on each IsRunning change, so the button disables as
    /// soon as a run starts.
    /// </summary>
    partial void OnIsRunningChanged(bool value) => ((AsyncRelayCommand)RunCommand).NotifyCanExecuteChanged();

    private async Task RunAsync()
    {
        IsRunning = true;
        // Cleared before the try, so a failed run leaves an empty list.
        Results.Clear();
        try
        {
            SystemSnapshot s = _services.CachedSnapshot ?? await _services.CaptureSnapshotAsync();
            var checker = new GameCompatibilityChecker();
            // Sorts by the verdict's underlying enum value, largest first.
            foreach (var r in checker.CheckAll(s).OrderByDescending(r => r.Verdict))
                Results.Add(r);

            int runs = Results.Count(r => r.Verdict is CompatibilityVerdict.Excellent or CompatibilityVerdict.Recommended);
            int warn = Results.Count(r => r.Verdict == CompatibilityVerdict.Minimum);
            int blocked = Results.Count(r => r.Verdict == CompatibilityVerdict.MinimumNotMet);
            // The three counts are: verdicts of Minimum or better, MinimumNotMet, and all others.
            // For example, 10 results with 4 Excellent or Recommended, 2 Minimum and 1
            // MinimumNotMet give 6, 1 and 3.
            Summary = string.Format(Localization.Instance["games.status_done"], runs + warn, blocked, Results.Count - runs - warn - blocked);
        }
        catch (Exception ex)
        {
            Summary = Localization.Instance["status.error"] + ex.Message;
        }
        finally
        {
            IsRunning = false;
        }
    }
}
