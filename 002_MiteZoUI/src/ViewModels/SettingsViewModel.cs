/*
 * Keeps the app's stored settings and a set of bindable properties in step, for a settings screen.
 * The constructor copies the stored values into the properties. After that, each generated change
 * handler calls PushSettings. PushSettings writes every property back, applies the settings to the
 * services, saves them and stamps the status line. The _isInitializing flag stops those writes
 * while code, not the user, is filling in values. Changing the language also switches the active
 * localization, and the auto-start toggle registers or unregisters the app before saving.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiteZo.UI.Services;

namespace MiteZo.UI.ViewModels;

[SupportedOSPlatform("windows")]
public partial class SettingsViewModel : ObservableObject
{
    private readonly AppServices _services;

    /// <summary>
    /// Starts true so that the constructor's property assignments, which run the generated change
    /// handlers, do not save anything before every value is loaded.
    /// </summary>
    private bool _isInitializing = true;

    [ObservableProperty] private int _pollingIntervalMs;
    [ObservableProperty] private bool _notificationsEnabled;
    [ObservableProperty] private double _cpuTempCriticalC;
    [ObservableProperty] private double _cpuTempWarningC;
    [ObservableProperty] private double _gpuTempCriticalC;
    [ObservableProperty] private double _gpuTempWarningC;
    [ObservableProperty] private string _selectedLanguage = string.Empty;
    [ObservableProperty] private bool _shareAnonymousTelemetry;
    [ObservableProperty] private bool _minimizeToTray;
    [ObservableProperty] private bool _closeToTray;
    [ObservableProperty] private bool _autoStartWithWindows;

    [ObservableProperty] private string _status = string.Empty;

    public IReadOnlyList<LanguageOption> Languages => Localization.Instance.SupportedLanguages;

    public IRelayCommand RestoreDefaultsCommand { get; }
    public IRelayCommand OpenLogFolderCommand { get; }

    public SettingsViewModel(AppServices services)
    {
        _services = services;
        var s = services.Settings;

        _isInitializing = true;

        PollingIntervalMs = s.SensorPollingIntervalMs;
        NotificationsEnabled = s.NotificationsEnabled;
        CpuTempCriticalC = s.CpuTempCriticalC;
        CpuTempWarningC = s.CpuTempWarningC;
        GpuTempCriticalC = s.GpuTempCriticalC;
        GpuTempWarningC = s.GpuTempWarningC;
        SelectedLanguage = s.Language;
        ShareAnonymousTelemetry = s.ShareAnonymousTelemetry;
        MinimizeToTray = s.MinimizeToTray;
        CloseToTray = s.CloseToTray;
        // Read from the auto-start registration itself, not from the stored settings, so the
        // toggle shows whether registration is actually in place.
        AutoStartWithWindows = AutoStartService.IsEnabled();
        Status = Localization.Instance["status.autosave"];

        RestoreDefaultsCommand = new RelayCommand(RestoreDefaults);
        OpenLogFolderCommand = new RelayCommand(OpenLogFolder);

        // Runs when the localization's language changes. It refreshes the status text in the new
        // language. If the selection differs from the current language, it re-syncs the selection
        // with the flag raised, so OnSelectedLanguageChanged neither saves nor calls SetLanguage a
        // second time.
        Localization.Instance.LanguageChanged += () =>
        {
            Status = Localization.Instance["status.autosave"];
            if (SelectedLanguage != Localization.Instance.CurrentLanguage)
            {
                _isInitializing = true;
                SelectedLanguage = Localization.Instance.CurrentLanguage;
                _isInitializing = false;
            }
        };

        // Cleared last so that only changes made after construction are saved.
        _isInitializing = false;
    }

    /// <summary>
    /// Copies every property, not just the one that changed, so each edit saves a full snapshot.
    /// The status then shows "Saved: " followed by a 24-hour hour:minute:second stamp.
    /// </summary>
    private void PushSettings()
    {
        if (_isInitializing) return;

        var s = _services.Settings;
        s.SensorPollingIntervalMs = PollingIntervalMs;
        s.NotificationsEnabled = NotificationsEnabled;
        s.CpuTempCriticalC = CpuTempCriticalC;
        s.CpuTempWarningC = CpuTempWarningC;
        s.GpuTempCriticalC = GpuTempCriticalC;
        s.GpuTempWarningC = GpuTempWarningC;
        s.Language = SelectedLanguage;
        s.ShareAnonymousTelemetry = ShareAnonymousTelemetry;
        s.MinimizeToTray = MinimizeToTray;
        s.CloseToTray = CloseToTray;
        s.AutoStartWithWindows = AutoStartWithWindows;

        _services.ApplySettings(s);
        s.Save();
        Status = $"Saved: {DateTime.Now:HH:mm:ss}";
    }

    /// <summary>
    /// Each assignment that differs from the current value fires its change handler, so resetting
    /// four differing values runs PushSettings four times. Values already at their default raise
    /// nothing. Auto-start is left as it is, and resetting the language also switches the active
    /// localization.
    /// </summary>
    private void RestoreDefaults()
    {
        var defaults = new AppSettings();
        PollingIntervalMs = defaults.SensorPollingIntervalMs;
        NotificationsEnabled = defaults.NotificationsEnabled;
        CpuTempCriticalC = defaults.CpuTempCriticalC;
        CpuTempWarningC = defaults.CpuTempWarningC;
        GpuTempCriticalC = defaults.GpuTempCriticalC;
        GpuTempWarningC = defaults.GpuTempWarningC;
        SelectedLanguage = defaults.Language;
        ShareAnonymousTelemetry = defaults.ShareAnonymousTelemetry;
        MinimizeToTray = defaults.MinimizeToTray;
        CloseToTray = defaults.CloseToTray;
    }

    /// <summary>
    /// Opens the log directory through the shell. Any exception is swallowed, so a failure leaves
    /// the screen unchanged and sets no status.
    /// </summary>
    private static void OpenLogFolder()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = Logging.LogDirectory,
                UseShellExecute = true
            });
        }
        catch { }
    }

    /// <summary>
    /// The generated setters call these handlers only when the new value differs from the old one.
    /// </summary>
    partial void OnPollingIntervalMsChanged(int value) { if (!_isInitializing) PushSettings(); }
    partial void OnNotificationsEnabledChanged(bool value) { if (!_isInitializing) PushSettings(); }
    partial void OnCpuTempCriticalCChanged(double value) { if (!_isInitializing) PushSettings(); }
    partial void OnCpuTempWarningCChanged(double value) { if (!_isInitializing) PushSettings(); }
    partial void OnGpuTempCriticalCChanged(double value) { if (!_isInitializing) PushSettings(); }
    partial void OnGpuTempWarningCChanged(double value) { if (!_isInitializing) PushSettings(); }
    partial void OnSelectedLanguageChanged(string value)
    {
        // A null or empty selection, such as a cleared combo box, neither saves nor switches
        // language.
        if (_isInitializing || string.IsNullOrEmpty(value)) return;
        // Saved before switching, so the stored language already matches when the localization
        // changes.
        PushSettings();
        Localization.Instance.SetLanguage(value);
    }
    partial void OnShareAnonymousTelemetryChanged(bool value) { if (!_isInitializing) PushSettings(); }
    partial void OnMinimizeToTrayChanged(bool value) { if (!_isInitializing) PushSettings(); }
    partial void OnCloseToTrayChanged(bool value) { if (!_isInitializing) PushSettings(); }
    partial void OnAutoStartWithWindowsChanged(bool value)
    {
        if (_isInitializing) return;
        // Registration is tried before saving. The chosen value is still saved even if
        // registration fails, and the failure replaces the saved status.
        var ok = value ? AutoStartService.Enable() : AutoStartService.Disable();
        PushSettings();
        if (!ok) Status = "Auto-start registration failed.";
    }
}
