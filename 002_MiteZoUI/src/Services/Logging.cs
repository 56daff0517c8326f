using System.IO;

namespace MiteZo.UI.Services;

public static class Logging
{
    public static string LogDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiteZo", "logs");

    /// <summary>Appends an unhandled exception to today's log file; a failure to write is ignored.</summary>
    public static void WriteException(Exception ex)
    {
        try
        {
            Directory.CreateDirectory(LogDirectory);
            File.AppendAllText(Path.Combine(LogDirectory, $"mitezo_{DateTime.Now:yyyyMMdd}.log"),
                $"[{DateTime.Now:HH:mm:ss}] {ex}{Environment.NewLine}");
        }
        catch { }
    }
}
