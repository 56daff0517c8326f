/*
 * Holds user preferences with their defaults and round-trips them as indented JSON through
 * System.Text.Json. Load never throws and falls back to defaults, while Save creates the folder
 * but lets write errors reach the caller.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace MiteZo.UI.Services;

/// <summary>User settings, saved as JSON under %LOCALAPPDATA%\MiteZo.</summary>
public sealed class AppSettings
{
    public int SensorPollingIntervalMs { get; set; } = 1000;
    public bool NotificationsEnabled { get; set; } = true;
    public double CpuTempCriticalC { get; set; } = 95;
    public double CpuTempWarningC { get; set; } = 85;
    public double GpuTempCriticalC { get; set; } = 90;
    public double GpuTempWarningC { get; set; } = 82;
    /// <summary>
    /// Korean only when the UI culture is Korean; every other culture starts in English, and a
    /// value in the file overrides this.
    /// </summary>
    public string Language { get; set; } = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ko" ? "ko" : "en";
    public bool ShareAnonymousTelemetry { get; set; }
    public bool MinimizeToTray { get; set; }
    public bool CloseToTray { get; set; }
    public bool AutoStartWithWindows { get; set; }

    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiteZo", "settings.json");

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { }
        return new();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
