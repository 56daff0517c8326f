/*
 * Reads, writes and removes a value named MiteZo under the current user's Run key that holds the
 * quoted executable path; each method turns any exception into false.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace MiteZo.UI.Services;

/// <summary>The app's own entry in the current user's Run key.</summary>
[SupportedOSPlatform("windows")]
public static class AutoStartService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "MiteZo";

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only a string value counts as enabled; a missing key or value gives false.
            return key?.GetValue(ValueName) is string;
        }
        catch { return false; }
    }

    public static bool Enable()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // The quotes keep a path containing spaces together as one command.
            key.SetValue(ValueName, $"\"{Environment.ProcessPath}\"");
            return true;
        }
        catch { return false; }
    }

    public static bool Disable()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            // A missing key or value is not treated as an error, so Disable returns true when
            // nothing was registered.
            key?.DeleteValue(ValueName, throwOnMissingValue: false);
            return true;
        }
        catch { return false; }
    }
}
