using System.Diagnostics;
using System.Runtime.Versioning;

namespace MiteZo.Diagnose;

/// <summary>
/// Exports every third-party driver package with pnputil, and installs the packages of such an
/// export back. Output holds pnputil's stdout and stderr.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DriverBackupService
{
    /// <summary>pnputil's "a reboot is required to finish" code.</summary>
    private const int RebootRequired = 3010;

    /// <summary>pnputil's ERROR_NO_MORE_ITEMS: the packages were added but no device needed updating.</summary>
    private const int NoMoreItems = 259;

    public Task<Result> BackupAsync(string folder, CancellationToken ct = default) =>
        RunAsync(["/export-driver", "*", folder], ct);

    public Task<Result> RestoreAsync(string folder, CancellationToken ct = default) =>
        RunAsync(["/add-driver", Path.Combine(folder, "*.inf"), "/subdirs", "/install"], ct);

    public sealed record Result(bool Success, string Output, TimeSpan Duration);

    private static async Task<Result> RunAsync(string[] args, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var (code, stdout, stderr) = await ToolProcess.RunAsync("pnputil", args, ct);
            var output = string.IsNullOrWhiteSpace(stderr) ? stdout : stdout + Environment.NewLine + stderr;
            return new Result(code is 0 or RebootRequired or NoMoreItems, output, sw.Elapsed);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new Result(false, ex.Message, sw.Elapsed);
        }
    }
}
