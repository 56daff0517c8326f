/*
 * Runs powercfg queries and parses their English output into sleep states, wake timers, wake-armed
 * devices and the last wake source. It can also write a sleep-study HTML report, and it reads the
 * HiberbootEnabled registry value. CollectAsync turns what it finds into findings and matching
 * SleepFix items. ApplyFixAsync later carries out one of those fixes by kind, through powercfg or
 * a registry write. During collection only cancellation escapes; every other failure becomes a
 * line of RawError and also holds back the all-clear finding.
 */
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32;
using MiteZo.Core.Models;
using MiteZo.Core.Util;

namespace MiteZo.Diagnose.Power;

/// <summary>
/// Collects the sleep configuration from powercfg (English output) and the Fast Startup switch, and
/// turns wake timers, wake-armed devices and Fast Startup into findings and fixes. A tool or
/// registry read that fails leaves its part empty and adds its message to RawError.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SleepTroubleshooter
{
    /// <summary>
    /// CollectAsync reads this key and the DisableFastStartup fix writes it, so both act on the
    /// same HiberbootEnabled value under HKLM.
    /// </summary>
    private const string PowerKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Power";

    public async Task<SleepReport> CollectAsync(bool includeSleepStudy, CancellationToken ct = default)
    {
        var errors = new List<string>();

        // Every query below goes through this helper. It returns stdout only on exit code 0;
        // otherwise it records one error line and returns an empty string, which each parser turns
        // into empty lists or null. Cancellation is not caught and ends the whole collection.
        async Task<string> Powercfg(params string[] args)
        {
            try
            {
                var (code, stdout, stderr) = await ToolProcess.RunAsync("powercfg", args, ct);
                if (code == 0) return stdout;
                // The error names the subcommand by its first argument. For the message it prefers
                // the first non-blank stderr line, then stdout, then the exit code, e.g. "powercfg
                // /a: exit code 1" when both streams are blank.
                errors.Add($"powercfg {args[0]}: {FirstLine(stderr) ?? FirstLine(stdout) ?? $"exit code {code}"}");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                errors.Add($"powercfg {args[0]}: {ex.Message}");
            }
            return "";
        }

        var (available, unavailable) = ParseStates(await Powercfg("/a"));
        var timers = ParseWakeTimers(await Powercfg("/waketimers"));
        var devices = ParseWakeDevices(await Powercfg("/devicequery", "wake_armed"));
        var lastWake = ParseLastWake(await Powercfg("/lastwake"));

        string? studyPath = null;
        if (includeSleepStudy)
        {
            var path = Path.Combine(Path.GetTempPath(), $"MiteZo_sleepstudy_{DateTime.Now:yyyyMMdd_HHmmss}.html");
            await Powercfg("/sleepstudy", "/output", path);
            // The path is kept only if the file now exists; after a failed run studyPath stays
            // null and the message is in errors.
            if (File.Exists(path)) studyPath = path;
        }

        bool fastStartup = false;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(PowerKey);
            // Only a DWORD equal to 1 counts as enabled; a missing key, a missing value or a value
            // of another type leaves fastStartup false.
            fastStartup = key?.GetValue("HiberbootEnabled") is int v && v == 1;
        }
        catch (Exception ex)
        {
            errors.Add($"HiberbootEnabled: {ex.Message}");
        }

        var findings = new List<DiagnosticFinding>();
        var fixes = new List<SleepFix>();
        const DiagnosticCategory cat = DiagnosticCategory.PowerEvent;

        // All timers share one Warning finding, with one bullet line each, and one fix, because
        // that fix turns off wake timers for the whole scheme.
        if (timers.Count > 0)
        {
            findings.Add(new DiagnosticFinding(cat, DiagnosticSeverity.Warning,
                string.Format(Strings.T("diag.sleep.wake_timers.title"), timers.Count),
                string.Join("\n", timers.Select(t => "• " + t.Description)),
                Strings.T("diag.sleep.wake_timers.rec")));
            fixes.Add(new SleepFix(SleepFixKind.DisableWakeTimers,
                Strings.T("diag.sleep.fix.wake_timers.title"),
                Strings.T("diag.sleep.fix.wake_timers.desc"),
                DiagnosticSeverity.Warning));
        }

        if (devices.Count > 0)
        {
            findings.Add(new DiagnosticFinding(cat, DiagnosticSeverity.Info,
                string.Format(Strings.T("diag.sleep.wake_devices.title"), devices.Count),
                string.Join("\n", devices.Select(d => "• " + d.Name)),
                Strings.T("diag.sleep.wake_devices.rec")));
            // Each device gets its own fix carrying its name, which ApplyFixAsync passes back to
            // powercfg.
            foreach (var d in devices)
                fixes.Add(new SleepFix(SleepFixKind.DisarmWakeDevice,
                    string.Format(Strings.T("diag.sleep.fix.disarm.title"), d.Name),
                    Strings.T("diag.sleep.fix.disarm.desc"),
                    DiagnosticSeverity.Info,
                    d.Name));
        }

        // The all-clear also needs an error-free run, because an empty timer or device list may
        // only mean that its query failed.
        if (timers.Count == 0 && devices.Count == 0 && errors.Count == 0)
            findings.Add(new DiagnosticFinding(cat, DiagnosticSeverity.Ok,
                Strings.T("diag.sleep.ok.title"),
                Strings.T("diag.sleep.ok.desc")));

        if (lastWake is not null)
            findings.Add(new DiagnosticFinding(cat, DiagnosticSeverity.Info,
                string.Format(Strings.T("diag.sleep.last_wake.title"), lastWake),
                Strings.T("diag.sleep.last_wake.desc")));

        if (fastStartup)
        {
            findings.Add(new DiagnosticFinding(cat, DiagnosticSeverity.Info,
                Strings.T("diag.sleep.fast_startup.title"),
                Strings.T("diag.sleep.fast_startup.desc"),
                Strings.T("diag.sleep.fast_startup.rec")));
            fixes.Add(new SleepFix(SleepFixKind.DisableFastStartup,
                Strings.T("diag.sleep.fix.fast_startup.title"),
                Strings.T("diag.sleep.fix.fast_startup.desc"),
                DiagnosticSeverity.Info));
        }

        // The flags are matched against the state lines from /a: S3 and Modern Standby by prefix,
        // Hibernate only as a whole line.
        return new SleepReport
        {
            AvailableSleepStates = available,
            UnavailableSleepStates = unavailable,
            SupportsS3 = available.Any(s => s.StartsWith("Standby (S3)", StringComparison.OrdinalIgnoreCase)),
            UsesModernStandby = available.Any(s => s.StartsWith("Standby (S0 Low Power Idle)", StringComparison.OrdinalIgnoreCase)),
            HibernateEnabled = available.Any(s => s.Equals("Hibernate", StringComparison.OrdinalIgnoreCase)),
            WakeTimers = timers,
            WakeArmedDevices = devices,
            LastWakeSource = lastWake,
            SleepStudyReportPath = studyPath,
            FastStartupEnabled = fastStartup,
            Elevated = IsElevated(),
            Findings = findings,
            RecommendedFixes = fixes,
            RawError = errors.Count > 0 ? string.Join("\n", errors) : null,
        };
    }

    /// <summary>
    /// Reports the outcome as a FixResult instead of throwing; any exception except cancellation
    /// becomes a failed result carrying its message.
    /// </summary>
    public async Task<FixResult> ApplyFixAsync(SleepFix fix, CancellationToken ct = default)
    {
        try
        {
            switch (fix.Kind)
            {
                // The calls run in order and the first failure returns at once, leaving any
                // earlier value change in place.
                case SleepFixKind.DisableWakeTimers:
                    // "Allow wake timers" off on mains and battery, then re-apply the scheme.
                    foreach (var args in new[]
                    {
                        new[] { "/setacvalueindex", "SCHEME_CURRENT", "SUB_SLEEP", "RTCWAKE", "0" },
                        new[] { "/setdcvalueindex", "SCHEME_CURRENT", "SUB_SLEEP", "RTCWAKE", "0" },
                        new[] { "/setactive", "SCHEME_CURRENT" },
                    })
                    {
                        var failure = await RunPowercfg(args, ct);
                        if (failure is not null) return Failed(fix, failure);
                    }
                    break;

                case SleepFixKind.DisarmWakeDevice:
                    var error = await RunPowercfg(["/devicedisablewake", fix.DeviceName ?? ""], ct);
                    if (error is not null) return Failed(fix, error);
                    break;

                case SleepFixKind.DisableFastStartup:
                    using (var key = Registry.LocalMachine.OpenSubKey(PowerKey, writable: true))
                    {
                        if (key is null) return Failed(fix, PowerKey);
                        // Opening the key for writing or setting the value without the needed
                        // rights throws, and the catch below turns that into a failed result.
                        key.SetValue("HiberbootEnabled", 0, RegistryValueKind.DWord);
                    }
                    break;
            }
            return new FixResult(true, string.Format(Strings.T("diag.sleep.fix.done"), fix.Title));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Failed(fix, ex.Message);
        }
    }

    public sealed record FixResult(bool Success, string Message);

    /// <summary>
    /// Builds the localized failure text from the fix title and a detail, which is a tool message,
    /// a key path or an exception message.
    /// </summary>
    private static FixResult Failed(SleepFix fix, string detail) =>
        new(false, string.Format(Strings.T("diag.sleep.fix.failed"), fix.Title, detail));

    /// <summary>Null on success, else the tool's message.</summary>
    private static async Task<string?> RunPowercfg(string[] args, CancellationToken ct)
    {
        // Unlike the helper inside CollectAsync, this catches no exceptions; ApplyFixAsync handles
        // them.
        var (code, stdout, stderr) = await ToolProcess.RunAsync("powercfg", args, ct);
        return code == 0 ? null : FirstLine(stderr) ?? FirstLine(stdout) ?? $"exit code {code}";
    }

    private static bool IsElevated()
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (PlatformNotSupportedException) { return false; }
    }

    /// <summary>
    /// Splitting on '\n' and then trimming also drops a trailing '\r'. Empty or blank text gives
    /// null, which lets callers chain fallbacks with ??.
    /// </summary>
    private static string? FirstLine(string text) =>
        text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);

    /// <summary>
    /// powercfg /a: unindented headers ("...are available..." / "...are not available..."), each
    /// state indented under them, and reasons indented deeper under an unavailable state.
    /// </summary>
    private static (List<string> Available, List<string> Unavailable) ParseStates(string text)
    {
        var available = new List<string>();
        var unavailable = new List<string>();
        List<string>? current = null;
        int stateIndent = -1;
        // Example: a header with "are available" selects available, and the next line at indent 4
        // sets stateIndent to 4 and is added. A header with "not available" then selects
        // unavailable, and its state at indent 4 is added. A reason under it at indent 8 is
        // skipped.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd();
            var trimmed = line.TrimStart();
            if (trimmed.Length == 0) continue;
            int indent = line.Length - trimmed.Length;
            if (indent == 0)
            {
                // "not available" is tested first because it contains "available". A header with
                // neither selects null, and lines under it are ignored until the next header.
                current = trimmed.Contains("not available", StringComparison.OrdinalIgnoreCase) ? unavailable
                    : trimmed.Contains("available", StringComparison.OrdinalIgnoreCase) ? available
                    : null;
                stateIndent = -1;
                continue;
            }
            if (current is null) continue;
            if (stateIndent < 0) stateIndent = indent;
            if (indent <= stateIndent) current.Add(trimmed);
        }
        return (available, unavailable);
    }

    /// <summary>
    /// powercfg /waketimers: each "Timer set by ..." line starts a timer; an indented "Reason:" line
    /// after it is appended.
    /// </summary>
    private static List<WakeTimer> ParseWakeTimers(string text)
    {
        var timers = new List<string>();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            // Example: "Timer set by X" followed by "Reason: Y" gives one WakeTimer, "Timer set by
            // X — Y". A Reason line before any timer is dropped.
            if (line.StartsWith("Timer set by", StringComparison.OrdinalIgnoreCase))
                timers.Add(line);
            else if (line.StartsWith("Reason:", StringComparison.OrdinalIgnoreCase) && timers.Count > 0)
                timers[^1] += " — " + line["Reason:".Length..].Trim();
        }
        return timers.Select(t => new WakeTimer(t)).ToList();
    }

    /// <summary>powercfg /devicequery wake_armed: one device name per line, or "NONE".</summary>
    private static List<WakeDevice> ParseWakeDevices(string text) =>
        text.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.Equals("NONE", StringComparison.OrdinalIgnoreCase))
            .Select(l => new WakeDevice(l))
            .ToList();

    /// <summary>
    /// powercfg /lastwake: the first "Wake Source [n]" block gives its Friendly Name, else its
    /// Description, else a bare line such as "Power Button", else its Type. No source gives null.
    /// </summary>
    private static string? ParseLastWake(string text)
    {
        // Lines are trimmed and blank ones dropped. The block runs from just after the first "Wake
        // Source [" header up to the next such header or the end.
        var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        int start = lines.FindIndex(l => l.StartsWith("Wake Source [", StringComparison.OrdinalIgnoreCase));
        if (start < 0) return null;
        var block = lines.Skip(start + 1).TakeWhile(l => !l.StartsWith("Wake Source [", StringComparison.OrdinalIgnoreCase)).ToList();

        // Returns the text after "name:" on the first matching line. It gives null when no line
        // matches or the value is blank, so an empty Friendly Name falls through to the next
        // choice.
        string? Field(string name) =>
            block.FirstOrDefault(l => l.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))?[(name.Length + 1)..].Trim() is { Length: > 0 } v ? v : null;

        // The bare-line choice is the first line in the block that has no colon at all.
        return Field("Friendly Name") ?? Field("Description") ?? block.FirstOrDefault(l => !l.Contains(':')) ?? Field("Type");
    }
}
