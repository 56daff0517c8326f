/*
 * Turns minimize and close into hiding behind a tray icon when the matching settings are on,
 * creating the icon on first use and rebuilding its menu each time. The tray's Open item and
 * double-click show the window again at its last non-minimized state; the Exit item sets _exiting
 * so the next close is let through.
 */
using System.ComponentModel;
using System.Runtime.Versioning;
using System.Windows;
using MiteZo.UI.Services;
using Forms = System.Windows.Forms;

namespace MiteZo.UI;

/// <summary>The shell window; hides to the tray when the settings ask for it.</summary>
[SupportedOSPlatform("windows")]
public partial class MainWindow : Window
{
    private Forms.NotifyIcon? _tray;
    private bool _exiting;
    /// <summary>
    /// Remembered on every non-minimized state change so a restore returns to Normal or Maximized
    /// instead of Minimized.
    /// </summary>
    private WindowState _restoreState = WindowState.Normal;

    public MainWindow()
    {
        InitializeComponent();
        StateChanged += OnStateChanged;
        Closing += OnClosing;
        Closed += (_, _) => _tray?.Dispose();
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        if (WindowState != WindowState.Minimized) _restoreState = WindowState;
        else if (AppServices.Current.Settings.MinimizeToTray) HideToTray();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // A close started from the tray's Exit item, or any close while CloseToTray is off,
        // proceeds normally.
        if (_exiting || !AppServices.Current.Settings.CloseToTray) return;
        e.Cancel = true;
        HideToTray();
    }

    private void HideToTray()
    {
        if (_tray is null)
        {
            _tray = new Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = "MiteZo" };
            _tray.DoubleClick += (_, _) => RestoreFromTray();
            _tray.ContextMenuStrip = new Forms.ContextMenuStrip();
        }
        // The menu is rebuilt each time so it follows the current language.
        var loc = Localization.Instance;
        _tray.ContextMenuStrip!.Items.Clear();
        _tray.ContextMenuStrip.Items.Add(loc["app.tray_open"], null, (_, _) => RestoreFromTray());
        _tray.ContextMenuStrip.Items.Add(loc["app.tray_exit"], null, (_, _) => ExitFromTray());
        _tray.Visible = true;
        Hide();
    }

    private void RestoreFromTray()
    {
        Show();
        // Show brings the window back first; setting the saved state then replaces the minimized
        // state it was hidden in.
        WindowState = _restoreState;
        Activate();
        if (_tray is not null) _tray.Visible = false;
    }

    private void ExitFromTray()
    {
        // Must be set before Close, because Close runs OnClosing synchronously and would otherwise
        // cancel again.
        _exiting = true;
        Close();
    }
}
