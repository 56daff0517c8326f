/*
 * Shows the machine's autostart entries as a list of rows and lets the user refresh the list,
 * switch an entry on or off, or delete it. Load rebuilds Rows from AutostartService.GetAll, and
 * Toggle and Delete pass a row's Entry back to the same service. IsBusy blocks all three commands
 * while set, and Status holds a localized message for the last action. A language change restores
 * the hint text only when no load is running.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.Versioning;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiteZo.Core.Models;
using MiteZo.Diagnose.Startup;

namespace MiteZo.UI.ViewModels;

[SupportedOSPlatform("windows")]
public partial class AutostartViewModel : ObservableObject
{
    private readonly AutostartService _svc = new();

    public ObservableCollection<AutostartRowVm> Rows { get; } = new();
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _status = "";

    public IRelayCommand RefreshCommand { get; }
    public IRelayCommand<AutostartRowVm> ToggleCommand { get; }
    public IRelayCommand<AutostartRowVm> DeleteCommand { get; }

    public AutostartViewModel()
    {
        Status = Services.Localization.Instance["autostart.status_hint"];
        Services.Localization.Instance.LanguageChanged += () =>
        {
            if (!IsBusy) Status = Services.Localization.Instance["autostart.status_hint"];
        };

        // Each command can run only while IsBusy is false, and OnIsBusyChanged makes the bound
        // controls check this again whenever IsBusy flips.
        RefreshCommand = new RelayCommand(Load, () => !IsBusy);
        ToggleCommand = new RelayCommand<AutostartRowVm>(Toggle, _ => !IsBusy);
        DeleteCommand = new RelayCommand<AutostartRowVm>(Delete, _ => !IsBusy);
        Load();
    }

    partial void OnIsBusyChanged(bool value)
    {
        RefreshCommand.NotifyCanExecuteChanged();
        ToggleCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
    }

    private void Load()
    {
        // IsBusy is cleared in the finally block, so a failed GetAll still re-enables the commands
        // and shows the error text in Status.
        IsBusy = true;
        try
        {
            Rows.Clear();
            foreach (var e in _svc.GetAll()) Rows.Add(new AutostartRowVm(e));
            Status = string.Format(Services.Localization.Instance["autostart.status_count"], Rows.Count);
        }
        catch (Exception ex) { Status = Services.Localization.Instance["status.error"] + ex.Message; }
        finally { IsBusy = false; }
    }

    private void Toggle(AutostartRowVm? row)
    {
        if (row == null) return;
        var newState = !row.Enabled;
        // The row's state changes only if the service reports success; a false result is shown as
        // a message that admin rights are needed.
        if (_svc.SetEnabled(row.Entry, newState))
        {
            row.Enabled = newState;
            row.NotifyEnabledChanged();
            var l = Services.Localization.Instance;
            Status = string.Format(newState ? l["autostart.status_enabled"] : l["autostart.status_disabled"], row.Name);
        }
        else Status = Services.Localization.Instance["autostart.status_need_admin"];
    }

    private void Delete(AutostartRowVm? row)
    {
        if (row == null) return;
        // The row leaves Rows only after the service deletes the entry, and its Name is still
        // readable afterwards because it comes from Entry.
        if (_svc.Delete(row.Entry)) { Rows.Remove(row); Status = string.Format(Services.Localization.Instance["autostart.status_deleted"], row.Name); }
        else Status = Services.Localization.Instance["autostart.status_need_admin"];
    }
}

[SupportedOSPlatform("windows")]
public sealed partial class AutostartRowVm : ObservableObject
{
    public AutostartEntry Entry { get; }
    public string Name => Entry.Name;
    public string Command => Entry.Command;
    /// <summary>
    /// Shortens the source label; a value such as StartupFolderUser would read "Folder User".
    /// </summary>
    public string Source => Entry.Source.ToString().Replace("Registry", "").Replace("StartupFolder", "Folder ");
    [ObservableProperty] private bool _enabled;
    /// <summary>
    /// Enabled starts from the entry's state, and later toggles change only this row's value, not
    /// Entry.
    /// </summary>
    public AutostartRowVm(AutostartEntry e) { Entry = e; Enabled = e.Enabled; }
    public void NotifyEnabledChanged() => OnPropertyChanged(nameof(Enabled));
}
