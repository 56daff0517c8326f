/*
 * Backs a driver backup and restore screen. The user picks a folder for each direction with a
 * folder dialog, and each run hands that folder to a new DriverBackupService, then reports the
 * service's output and a localized status. IsRunning is the shared gate: while it is true every
 * command is disabled, and its change handler re-evaluates the CanExecute of all four commands.
 * Backup and restore also need a non-blank folder, which is re-checked whenever the matching
 * folder property changes.
 */
using System.Runtime.Versioning;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using MiteZo.Diagnose;
using MiteZo.UI.Services;

namespace MiteZo.UI.ViewModels;

[SupportedOSPlatform("windows")]
public partial class DriversViewModel : ObservableObject
{
    [ObservableProperty] private string _backupFolder = "";
    [ObservableProperty] private string _restoreFolder = "";
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _output = "";

    public IRelayCommand BrowseBackupCommand { get; }
    public IRelayCommand BrowseRestoreCommand { get; }
    public IAsyncRelayCommand BackupCommand { get; }
    public IAsyncRelayCommand RestoreCommand { get; }

    public DriversViewModel()
    {
        Status = Localization.Instance["drivers.status_hint"];
        // While idle, the hint replaces whatever status is shown, including a finished run's
        // result, so it appears in the new language; during a run the running status is left
        // alone.
        Localization.Instance.LanguageChanged += () =>
        {
            if (!IsRunning)
                Status = Localization.Instance["drivers.status_hint"];
        };

        BrowseBackupCommand = new RelayCommand(BrowseBackup, () => !IsRunning);
        BrowseRestoreCommand = new RelayCommand(BrowseRestore, () => !IsRunning);
        BackupCommand = new AsyncRelayCommand(RunBackupAsync, () => !IsRunning && !string.IsNullOrWhiteSpace(BackupFolder));
        RestoreCommand = new AsyncRelayCommand(RunRestoreAsync, () => !IsRunning && !string.IsNullOrWhiteSpace(RestoreFolder));
    }

    /// <summary>
    /// CanExecute predicates are only re-queried when notified, so without this the buttons would
    /// keep the enabled state they had before a run started or ended.
    /// </summary>
    partial void OnIsRunningChanged(bool value)
    {
        BrowseBackupCommand.NotifyCanExecuteChanged();
        BrowseRestoreCommand.NotifyCanExecuteChanged();
        BackupCommand.NotifyCanExecuteChanged();
        RestoreCommand.NotifyCanExecuteChanged();
    }

    partial void OnBackupFolderChanged(string value) => BackupCommand.NotifyCanExecuteChanged();

    partial void OnRestoreFolderChanged(string value) => RestoreCommand.NotifyCanExecuteChanged();

    private void BrowseBackup()
    {
        var dlg = new OpenFolderDialog { Title = Localization.Instance["drivers.browse_backup"] };
        // Cancelling the dialog leaves the current folder unchanged.
        if (dlg.ShowDialog() == true)
            BackupFolder = dlg.FolderName;
    }

    private void BrowseRestore()
    {
        var dlg = new OpenFolderDialog { Title = Localization.Instance["drivers.browse_restore"] };
        if (dlg.ShowDialog() == true)
            RestoreFolder = dlg.FolderName;
    }

    private async Task RunBackupAsync()
    {
        IsRunning = true;
        // Clearing output first keeps a previous run's text from staying visible during this run
        // or after it throws.
        Output = "";
        Status = Localization.Instance["drivers.status_running"];

        try
        {
            var service = new DriverBackupService();
            var result = await service.BackupAsync(BackupFolder);
            Output = result.Output;
            // The elapsed time in seconds is passed as the format argument of the localized done
            // text; a result with Success false shows the failed text but its output is still
            // displayed.
            Status = result.Success
                ? string.Format(Localization.Instance["drivers.status_done"], result.Duration.TotalSeconds)
                : Localization.Instance["drivers.status_failed"];
        }
        catch (Exception ex)
        {
            // An exception is shown as the localized error prefix followed by its message, and
            // Output stays empty.
            Status = Localization.Instance["status.error"] + ex.Message;
        }
        finally
        {
            // Runs in every path, so the commands are re-enabled even after an exception.
            IsRunning = false;
        }
    }

    private async Task RunRestoreAsync()
    {
        IsRunning = true;
        Output = "";
        Status = Localization.Instance["drivers.status_running"];

        try
        {
            // Follows the same flow as RunBackupAsync, using the restore folder and RestoreAsync.
            var service = new DriverBackupService();
            var result = await service.RestoreAsync(RestoreFolder);
            Output = result.Output;
            Status = result.Success
                ? string.Format(Localization.Instance["drivers.status_done"], result.Duration.TotalSeconds)
                : Localization.Instance["drivers.status_failed"];
        }
        catch (Exception ex)
        {
            Status = Localization.Instance["status.error"] + ex.Message;
        }
        finally
        {
            IsRunning = false;
        }
    }
}
