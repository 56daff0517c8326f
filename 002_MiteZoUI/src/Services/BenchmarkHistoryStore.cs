using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;
using MiteZo.Core.Models;

namespace MiteZo.UI.Services;

/// <summary>
/// Persists benchmark results to %LOCALAPPDATA%\MiteZo\benchmark_history.json. Every score is
/// higher-is-better. Silent on I/O error — history is best-effort only.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class BenchmarkHistoryStore
{
    private static string FilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MiteZo", "benchmark_history.json");

    private List<BenchmarkResult> Load(bool throwOnIoError = false)
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<List<BenchmarkResult>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception ex) when (!throwOnIoError || ex is not (IOException or UnauthorizedAccessException)) { }
        return new();
    }

    public double? GetBest(BenchmarkKind kind) =>
        Load().Where(r => r.Kind == kind).Select(r => (double?)r.Score).Max();

    public double? GetPrevious(BenchmarkKind kind) =>
        Load().Where(r => r.Kind == kind).OrderByDescending(r => r.StartedAtUtc).Select(r => (double?)r.Score).FirstOrDefault();

    public void Append(BenchmarkResult result)
    {
        try
        {
            // A file that can't be read now is left as it is rather than replaced by this result.
            var all = Load(throwOnIoError: true);
            all.Add(result);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
        }
        catch { }
    }
}
