/*
 * Runs five XPath queries against the System event log through SafeQuery, each returning the
 * creation times of matching events inside the LookbackDays window, then turns their counts and
 * newest times into findings. A shared denied flag records whether any query hit an access error.
 * When it is set, an Unknown finding is added and the "nothing found" Info findings are withheld,
 * because empty lists may then only reflect missing access. Resume times are used only to split
 * Kernel-Power 41 reboots into the after-resume or plain case, and sleep events only gate an extra
 * note when unexpected reboots exist too.
 */
using System.Diagnostics.Eventing.Reader;
using System.Runtime.Versioning;
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;
using MiteZo.Core.Util;

namespace MiteZo.Diagnose;

/// <summary>
/// Scans System event log for crash-class Kernel-Power events and related entries and
/// surfaces them as diagnostic findings with localized user text.
///
/// Why these events specifically:
///   41 (/Kernel-Power)            — system rebooted without a clean shutdown.
///   6008 (EventLog)               — Event Log marked an unexpected shutdown on next boot.
///   42 (/Kernel-Power)            — entered sleep.
///   1 (/Power-Troubleshooter)     — system resumed; used to compute time-since gap.
///   Level 1,2,3 (/WHEA-Logger)    — hardware errors (Level Critical/Error/Warning).
///
/// For each Kernel-Power 41 this checks whether a Power-Troubleshooter resume came in
/// the 6 hours before it, and reports such reboots under a separate "after resume"
/// finding instead of the plain unexpected-reboot finding.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class PowerEventDiagnostic : IDiagnostic
{
    /// <summary>
    /// Window in days for every query; it is also passed into several format strings so the text
    /// matches the window.
    /// </summary>
    private const int LookbackDays = 60;
    /// <summary>
    /// Per-query read limit, so each reported count saturates at 500 even if more events fall
    /// inside the window.
    /// </summary>
    private const int MaxScanPerQuery = 500;
    /// <summary>
    /// Maximum gap, in hours, between a resume and a later Kernel-Power 41 for that reboot to count
    /// as "after resume".
    /// </summary>
    private const double ResumeWindowHours = 6;

    public DiagnosticCategory Category => DiagnosticCategory.PowerEvent;
    public string DisplayName => Strings.T("diag.name.power");

    public Task<IReadOnlyList<DiagnosticFinding>> RunAsync(
        SystemSnapshot snapshot,
        IReadOnlyList<SensorReading> sensors,
        CancellationToken ct = default)
    {
        var findings = new List<DiagnosticFinding>();
        // Each query stops reading at the first event older than this local-time cutoff.
        var cutoff = DateTime.Now.AddDays(-LookbackDays);

        bool denied = false;
        // denied is passed by ref and only ever set to true, so a denial on any one of the five
        // queries is remembered even if later queries succeed.
        var unexp41 = SafeQuery("*[System[Provider[@Name='Microsoft-Windows-Kernel-Power'] and (EventID=41)]]", cutoff, ct, ref denied);
        var hardRebootables = SafeQuery("*[System[Provider[@Name='EventLog'] and (EventID=6008)]]", cutoff, ct, ref denied);
        var sleeps42 = SafeQuery("*[System[Provider[@Name='Microsoft-Windows-Kernel-Power'] and (EventID=42)]]", cutoff, ct, ref denied);
        var resumes   = SafeQuery("*[System[Provider[@Name='Microsoft-Windows-Power-Troubleshooter'] and (EventID=1)]]", cutoff, ct, ref denied);
        var whea      = SafeQuery("*[System[Provider[@Name='Microsoft-Windows-WHEA-Logger'] and (Level=1 or Level=2 or Level=3)]]", cutoff, ct, ref denied);

        if (denied)
        {
            findings.Add(new DiagnosticFinding(
                Category, DiagnosticSeverity.Unknown,
                Strings.T("diag.power.denied.title"),
                Strings.T("diag.power.denied.desc"),
                Recommendation: Strings.T("diag.power.denied.rec")));
        }

        if (unexp41.Count > 0)
        {
            // A reboot counts once if at least one resume lies at or before it within the window.
            // A resume at 10:00 and a reboot at 14:30 (4.5 h) counts; a resume at 15:00 does not,
            // since it came after the reboot.
            int afterResume = unexp41.Count(reboot => resumes.Any(r => r <= reboot && (reboot - r).TotalHours <= ResumeWindowHours));
            // Newest reboot time, shown in the description.
            var lastEvt = unexp41.Max();

            if (afterResume > 0)
            {
                findings.Add(new DiagnosticFinding(
                    Category, DiagnosticSeverity.Error,
                    string.Format(Strings.T("diag.power.reboot_after_sleep.title"), afterResume, unexp41.Count),
                    string.Format(Strings.T("diag.power.reboot_after_sleep.desc"), afterResume, unexp41.Count, ResumeWindowHours, lastEvt, LookbackDays),
                    Recommendation: Strings.T("diag.power.reboot_after_sleep.rec"),
                    AffiliateAnchor: "ram-replace"));
            }
            else
            {
                // Three or more unexpected reboots escalate the plain finding from Warning to
                // Error.
                findings.Add(new DiagnosticFinding(
                    Category,
                    unexp41.Count >= 3 ? DiagnosticSeverity.Error : DiagnosticSeverity.Warning,
                    string.Format(Strings.T("diag.power.unexpected_reboot.title"), unexp41.Count),
                    string.Format(Strings.T("diag.power.unexpected_reboot.desc"), lastEvt, unexp41.Count, LookbackDays),
                    Recommendation: Strings.T("diag.power.unexpected_reboot.rec")));
            }
        }
        else if (!denied)
        {
            findings.Add(new DiagnosticFinding(
                Category, DiagnosticSeverity.Info,
                string.Format(Strings.T("diag.power.no_reboot.title"), LookbackDays),
                Strings.T("diag.power.no_reboot.desc")));
        }

        if (hardRebootables.Count > 0)
        {
            // Fewer than three unexpected-shutdown records are reported as Unknown; three or more
            // become a Warning.
            findings.Add(new DiagnosticFinding(
                Category,
                hardRebootables.Count >= 3 ? DiagnosticSeverity.Warning : DiagnosticSeverity.Unknown,
                string.Format(Strings.T("diag.power.dirty_shutdown.title"), hardRebootables.Count),
                string.Format(Strings.T("diag.power.dirty_shutdown.desc"), hardRebootables.Max()),
                Recommendation: Strings.T("diag.power.dirty_shutdown.rec")));
        }

        if (whea.Count > 0)
        {
            // Five or more WHEA hardware-error events make this an Error; one to four give a
            // Warning.
            findings.Add(new DiagnosticFinding(
                Category,
                whea.Count >= 5 ? DiagnosticSeverity.Error : DiagnosticSeverity.Warning,
                string.Format(Strings.T("diag.power.whea.title"), whea.Count),
                string.Format(Strings.T("diag.power.whea.desc"), whea.Max()),
                Recommendation: Strings.T("diag.power.whea.rec"),
                AffiliateAnchor: "ram-replace"));
        }
        else if (!denied)
        {
            findings.Add(new DiagnosticFinding(
                Category, DiagnosticSeverity.Info,
                Strings.T("diag.power.no_whea.title"),
                string.Format(Strings.T("diag.power.no_whea.desc"), LookbackDays)));
        }

        // The sleep note is added only alongside unexpected reboots, as context for them.
        if (sleeps42.Count > 0 && unexp41.Count > 0)
        {
            findings.Add(new DiagnosticFinding(
                Category, DiagnosticSeverity.Unknown,
                string.Format(Strings.T("diag.power.sleep_used.title"), sleeps42.Count, LookbackDays),
                Strings.T("diag.power.sleep_used.desc")));
        }

        return Task.FromResult<IReadOnlyList<DiagnosticFinding>>(findings);
    }

    /// <summary>
    /// An access error marks denied and yields an empty list. A missing log also yields an empty
    /// list but leaves denied untouched, so it reads as "none found". Cancellation and any other
    /// exception propagate out of RunAsync.
    /// </summary>
    private static List<DateTime> SafeQuery(string xpath, DateTime cutoff, CancellationToken ct, ref bool denied)
    {
        try { return QueryTimes(xpath, cutoff, ct); }
        catch (UnauthorizedAccessException) { denied = true; return new(); }
        catch (OperationCanceledException) { throw; }
        catch (EventLogNotFoundException) { return new(); }
    }

    private static List<DateTime> QueryTimes(string xpath, DateTime cutoff, CancellationToken ct)
    {
        var list = new List<DateTime>();
        // Reading newest first is what allows the cutoff check below to stop the loop instead of
        // filtering every event.
        var query = new EventLogQuery("System", PathType.LogName, xpath)
        {
            ReverseDirection = true
        };

        using var reader = new EventLogReader(query);
        int scanned = 0;
        for (var ev = reader.ReadEvent(); ev != null; ev = reader.ReadEvent())
        {
            using (ev)
            {
                ct.ThrowIfCancellationRequested();
                // scanned also counts events that have no timestamp, so reading ends at the 501st
                // event read in any case.
                if (++scanned > MaxScanPerQuery) break;
                // Events without TimeCreated are skipped, but they still use up part of the scan
                // limit.
                if (ev.TimeCreated is not { } t) continue;
                // Because events arrive newest first, the first one older than the cutoff means
                // all remaining events are older too.
                if (t < cutoff) break;
                list.Add(t);
            }
        }
        return list;
    }
}
