using System.IO;

namespace MiteZo.UI.Services;

public static class Logging
{
    /// <summary>The log folder, created when it does not exist yet.</summary>
    public static string LogDirectory =>
        Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiteZo", "logs")).FullName;

    /// <summary>Appends an unhandled exception to today's log file; a failure to write is ignored.</summary>
    public static void WriteException(Exception ex)
    {
        try
        {
            File.AppendAllText(Path.Combine(LogDirectory, $"mitezo_{DateTime.Now:yyyyMMdd}.log"),
                $"[{DateTime.Now:HH:mm:ss}] {ex}{Environment.NewLine}");
        }
        catch { }
    }
}
