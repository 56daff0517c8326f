using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;
using MiteZo.Core.Models;

namespace MiteZo.UI.Services;

/// <summary>
/// Persists per-run SMART drive samples to %LOCALAPPDATA%\MiteZo\smart_history.json.
/// Keeps the most recent <see cref="MaxPerDrive"/> readings per drive serial number.
/// All methods are silent on I/O error — history is best-effort only.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SmartHistoryStore
{
    private const int MaxPerDrive = 180;

    private static string FilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MiteZo", "smart_history.json");

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = false };

    /// <summary>A file that exists but can't be read now throws when <paramref name="throwOnIoError"/> is set.</summary>
    public List<SmartHistoryEntry> Load(bool throwOnIoError = false)
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<List<SmartHistoryEntry>>(File.ReadAllText(FilePath), JsonOpts) ?? new();
        }
        catch (Exception ex) when (!throwOnIoError || ex is not (IOException or UnauthorizedAccessException)) { }
        return new();
    }

    public void Append(IEnumerable<SmartHistoryEntry> newEntries)
    {
        try
        {
            // Load returns an empty list on a missing or corrupt file, so a corrupt file is replaced
            // by only the new entries; a file that can't be read now is left as it is.
            var all = Load(throwOnIoError: true);
            all.AddRange(newEntries);

            // Trim: keep the most recent MaxPerDrive per serial
            var trimmed = all
                .GroupBy(e => e.DriveSerial)
                .SelectMany(g => g.OrderByDescending(e => e.RecordedAtUtc).Take(MaxPerDrive))
                .OrderBy(e => e.RecordedAtUtc)
                .ToList();

            var dir = Path.GetDirectoryName(FilePath);
            // The folder may not exist on first run; WriteAllText fails without it.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(trimmed, JsonOpts));
        }
        catch { }
    }

    /// <summary>Returns history entries for a single drive, newest first.</summary>
    public IReadOnlyList<SmartHistoryEntry> GetHistory(string driveSerial, int maxEntries = 30) =>
        Load()
            .Where(e => e.DriveSerial == driveSerial)
            .OrderByDescending(e => e.RecordedAtUtc)
            .Take(maxEntries)
            .ToList();
}
