using System.Diagnostics;
using System.Runtime.Versioning;
using System.Threading;

namespace MiteZo.Diagnose.Battery;

/// <summary>
/// Thin wrapper around <c>powercfg /batteryreport</c> that generates the standard
/// HTML battery health report and returns its path.
/// </summary>
/// <remarks>
/// <para>
/// The report bundles wear-level data, charge cycles and estimated full-charge capacity
/// vs design capacity.
/// </para>
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class PowercfgBatteryReport
{
    /// <summary>Generates the report at <paramref name="outputPath"/> (or temp if omitted).</summary>
    public async Task<Result> GenerateAsync(string? outputPath = null, CancellationToken ct = default)
    {
        // Local time to the second keeps default names distinct between runs, but two calls within
        // the same second share one path.
        outputPath ??= Path.Combine(Path.GetTempPath(), $"MiteZo_battery_{DateTime.Now:yyyyMMdd_HHmmss}.html");

        var psi = new ProcessStartInfo
        {
            FileName               = "powercfg.exe",
            ArgumentList           = { "/batteryreport", "/output", outputPath },
            CreateNoWindow         = true,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            UseShellExecute        = false,
        };

        var sw = Stopwatch.StartNew();
        try
        {
            using var p = Process.Start(psi);
            if (p == null)
                return new Result(false, null, "Failed to start powercfg.exe", sw.Elapsed);

            // Cancellation throws out of here into the catch, reporting the exception message
            // rather than propagating. The process itself is not killed.
            await p.WaitForExitAsync(ct);
            sw.Stop();

            if (p.ExitCode != 0)
            {
                // stderr is read only after exit; output large enough to fill the pipe buffer
                // could stall powercfg before it exits.
                var err = await p.StandardError.ReadToEndAsync(ct);
                return new Result(false, null, string.IsNullOrWhiteSpace(err) ? $"exit code {p.ExitCode}" : err, sw.Elapsed);
            }

            // A zero exit code alone is not taken as success; the file must exist.
            if (!File.Exists(outputPath))
                return new Result(false, null, "This PC has no battery, or the report was not generated.", sw.Elapsed);

            return new Result(true, outputPath, null, sw.Elapsed);
        }
        catch (Exception ex)
        {
            // Duration is stopped on every path; when Process.Start returns null it is still
            // running but only a few ticks have passed.
            sw.Stop();
            return new Result(false, null, ex.Message, sw.Elapsed);
        }
    }

    /// <summary>Outcome of a <see cref="GenerateAsync"/> call.</summary>
    public sealed record Result(bool Success, string? OutputPath, string? Error, TimeSpan Duration);
}
