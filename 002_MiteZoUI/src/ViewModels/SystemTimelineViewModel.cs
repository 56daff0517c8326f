/*
 * Loads system timeline events from SystemTimelineService into an observable list for a Windows
 * view and wraps each one as a row with a symbol, a formatted timestamp and a problem flag.
 * LoadCommand runs LoadAsync, which clears the list, fills it and sets a localized status. IsBusy
 * disables the command during a load and keeps a language change from overwriting the loading
 * status.
 */
using System.Collections.ObjectModel;
using System.Runtime.Versioning;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiteZo.Core.Models;
using MiteZo.Diagnose;
using MiteZo.UI.Services;

namespace MiteZo.UI.ViewModels;

[SupportedOSPlatform("windows")]
public partial class SystemTimelineViewModel : ObservableObject
{
    public ObservableCollection<TimelineEventVm> Events { get; } = new();
    public IAsyncRelayCommand LoadCommand { get; }

    [ObservableProperty] private bool   _isBusy;
    [ObservableProperty] private string _status = "";

    public SystemTimelineViewModel()
    {
        Status = Localization.Instance["timeline.status_hint"];
        Localization.Instance.LanguageChanged += () =>
        {
            if (!IsBusy) Status = Localization.Instance["timeline.status_hint"];
        };
        LoadCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
    }

    /// <summary>
    /// Re-checks the !IsBusy guard, so the command is disabled while a load runs and enabled again
    /// when the finally block clears IsBusy.
    /// </summary>
    partial void OnIsBusyChanged(bool value) =>
        ((AsyncRelayCommand)LoadCommand).NotifyCanExecuteChanged();

    private async Task LoadAsync()
    {
        IsBusy = true;
        // Clearing before the await means a failed load never leaves rows from an earlier run.
        Events.Clear();
        Status = Localization.Instance["timeline.status_loading"];
        try
        {
            var items = await SystemTimelineService.CollectAsync();
            foreach (var e in items)
                Events.Add(new TimelineEventVm(e));

            // The localized status_done text gets the number of rows added as its only format
            // argument.
            Status = string.Format(
                Localization.Instance["timeline.status_done"], Events.Count);
        }
        catch (Exception ex) { Status = Localization.Instance["status.error"] + ex.Message; }
        finally { IsBusy = false; }
    }
}

public sealed class TimelineEventVm
{
    private readonly TimelineEvent _e;

    /// <summary>
    /// Keeps minute precision on a 24-hour clock and drops the seconds.
    /// </summary>
    public string Timestamp => _e.Timestamp.ToString("yyyy-MM-dd HH:mm");
    public string Icon => _e.Kind switch
    {
        TimelineEventKind.BootStart        => "▶",
        TimelineEventKind.Shutdown         => "■",
        TimelineEventKind.UnexpectedReboot => "⚡",
        TimelineEventKind.UpdateInstalled  => "⬆",
        TimelineEventKind.DriverCrash      => "⚠",
        TimelineEventKind.ServiceCrash     => "💀",
        TimelineEventKind.BsodCrash        => "🔴",
        _                                  => "•",
    };
    public string Title  => _e.Title;
    public string Detail => _e.Detail;
    public TimelineEventKind Kind => _e.Kind;
    /// <summary>
    /// Only these four kinds count as problems, so BootStart, Shutdown and UpdateInstalled rows are
    /// never flagged.
    /// </summary>
    public bool IsProblem => _e.Kind is
        TimelineEventKind.UnexpectedReboot or
        TimelineEventKind.DriverCrash or
        TimelineEventKind.ServiceCrash or
        TimelineEventKind.BsodCrash;

    public TimelineEventVm(TimelineEvent e) => _e = e;
}
