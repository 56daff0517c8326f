/*
 * Turns a system snapshot and live sensor readings into a list of storage findings. For each
 * physical disk it checks SMART health first, then the free space on each of its volumes, and it
 * notes whether any disk looks solid-state. After the disks it checks the storage temperature
 * sensors. Only when a solid-state disk was seen does it run fsutil to query the TRIM setting, so
 * that finding, if any, comes last in the returned list.
 */
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;
using MiteZo.Core.Util;
using System.Diagnostics;
using System.Runtime.Versioning;

namespace MiteZo.Diagnose;

[SupportedOSPlatform("windows")]
public sealed class StorageDiagnostic : IDiagnostic
{
    public DiagnosticCategory Category => DiagnosticCategory.Storage;
    public string DisplayName => Strings.T("diag.name.storage");

    public async Task<IReadOnlyList<DiagnosticFinding>> RunAsync(
        SystemSnapshot snapshot,
        IReadOnlyList<SensorReading> sensors,
        CancellationToken ct = default)
    {
        var findings = new List<DiagnosticFinding>();
        bool hasSsd = false;

        foreach (var s in snapshot.Storage)
        {
            var smart = s.Smart;

            // A failing or Bad disk gets one Critical finding, and the continue skips the rest of
            // its checks: the end-of-life test, solid-state detection and the free-space checks of
            // its volumes. Such a disk on its own therefore never triggers the TRIM query.
            if (smart?.PredictFailure == true || smart?.Status == DiskHealthStatus.Bad)
            {
                findings.Add(new DiagnosticFinding(
                    DiagnosticCategory.Storage, DiagnosticSeverity.Critical,
                    string.Format(Strings.T("diag.storage.fail.title"), s.Model),
                    Strings.T("diag.storage.fail.desc"),
                    Strings.T("diag.storage.fail.rec"),
                    AffiliateAnchor: "ssd-replace"));
                continue;
            }

            if (smart?.Status == DiskHealthStatus.Caution)
            {
                // The description shows one cause, tried in this order: reallocated sectors,
                // pending sectors, remaining life, then a generic threshold text. For example, 0
                // reallocated and 3 pending sectors gives the pending-sector message.
                string reason = smart.ReallocatedSectors > 0 ? string.Format(Strings.T("diag.storage.caution.reallocated"), smart.ReallocatedSectors)
                    : smart.PendingSectors > 0 ? string.Format(Strings.T("diag.storage.caution.pending"), smart.PendingSectors)
                    : smart.HealthPercent != null ? string.Format(Strings.T("diag.storage.caution.life"), smart.HealthPercent)
                    : Strings.T("diag.storage.caution.threshold");
                findings.Add(new DiagnosticFinding(
                    DiagnosticCategory.Storage, DiagnosticSeverity.Warning,
                    string.Format(Strings.T("diag.storage.caution.title"), s.Model),
                    reason,
                    Strings.T("diag.storage.caution.rec"),
                    AffiliateAnchor: "ssd-replace"));
            }

            // Explicit End-of-Life check even if status hasn't escalated
            if (smart?.HealthPercent != null && smart.HealthPercent < 10)
            {
                // This check runs apart from the Caution branch, so a Caution disk at 8% life gets
                // both a Warning and this Critical finding. A null HealthPercent skips it.
                findings.Add(new DiagnosticFinding(
                    DiagnosticCategory.Storage, DiagnosticSeverity.Critical,
                    string.Format(Strings.T("diag.storage.eol.title"), s.Model),
                    string.Format(Strings.T("diag.storage.eol.desc"), smart.HealthPercent),
                    Strings.T("diag.storage.eol.rec"),
                    AffiliateAnchor: "ssd-replace"));
            }

            // A disk counts as solid-state when its media type contains SSD, or its interface type
            // contains NVMe or SCSI, ignoring case. One match on any disk is enough to enable the
            // TRIM check.
            if (s.MediaType?.Contains("SSD", StringComparison.OrdinalIgnoreCase) == true
                || s.InterfaceType?.Contains("NVMe", StringComparison.OrdinalIgnoreCase) == true
                || s.InterfaceType?.Contains("SCSI", StringComparison.OrdinalIgnoreCase) == true)
                hasSsd = true;

            foreach (var d in s.LogicalDrives)
            {
                // Zero-size volumes are skipped so the percentage below never divides by zero.
                if (d.SizeBytes == 0) continue;
                // Free space as a percent of size: 20 GB free on 500 GB is 4%, which is Critical,
                // and 50 GB free is 10%, a Warning. At 15% or more nothing is added.
                double pctFree = 100.0 * d.FreeBytes / d.SizeBytes;
                if (pctFree < 5)
                {
                    findings.Add(new DiagnosticFinding(
                        DiagnosticCategory.Storage, DiagnosticSeverity.Critical,
                        string.Format(Strings.T("diag.storage.space.crit.title"), d.DriveLetter, pctFree),
                        string.Format(Strings.T("diag.storage.space.crit.desc"), ByteFormat.Human(d.FreeBytes)),
                        Strings.T("diag.storage.space.crit.rec"),
                        AffiliateAnchor: "ssd-upgrade"));
                }
                else if (pctFree < 15)
                {
                    findings.Add(new DiagnosticFinding(
                        DiagnosticCategory.Storage, DiagnosticSeverity.Warning,
                        string.Format(Strings.T("diag.storage.space.warn.title"), d.DriveLetter, pctFree),
                        string.Format(Strings.T("diag.storage.space.warn.desc"), ByteFormat.Human(d.FreeBytes))));
                }
            }
        }

        // Each storage temperature reading that has a value is judged on its own, so a disk with
        // several sensors can yield several findings. At 75 °C or more the finding is Critical,
        // and from 70 up to 75 it is a Warning.
        foreach (var s in sensors.Where(s => s.HardwareKind == HardwareKind.Storage && s.Kind == SensorKind.Temperature && s.Value.HasValue).ToList())
        {
            double t = s.Value!.Value;
            if (t >= 75)
                findings.Add(new DiagnosticFinding(
                    DiagnosticCategory.Storage, DiagnosticSeverity.Critical,
                    string.Format(Strings.T("diag.storage.thermal.crit.title"), s.HardwareName, t),
                    Strings.T("diag.storage.thermal.crit.desc"),
                    Strings.T("diag.storage.thermal.crit.rec"),
                    AffiliateAnchor: "nvme-heatsink"));
            else if (t >= 70)
                findings.Add(new DiagnosticFinding(
                    DiagnosticCategory.Storage, DiagnosticSeverity.Warning,
                    string.Format(Strings.T("diag.storage.thermal.warn.title"), s.HardwareName, t),
                    Strings.T("diag.storage.thermal.warn.desc"),
                    Strings.T("diag.storage.thermal.warn.rec"),
                    AffiliateAnchor: "nvme-heatsink"));
        }

        if (hasSsd)
        {
            findings.AddRange(await CheckTrimAsync(ct));
        }

        return findings;
    }

    /// <summary>
    /// Starts fsutil to print the delete-notification setting, reads all of its output, waits for
    /// it to exit and returns at most one Warning finding.
    /// </summary>
    private static async Task<IEnumerable<DiagnosticFinding>> CheckTrimAsync(CancellationToken ct)
    {
        try
        {
            using var proc = new Process
            {
                StartInfo = new ProcessStartInfo("fsutil", "behavior query DisableDeleteNotify")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            proc.Start();
            // Reading standard output to the end before WaitForExitAsync lets the process finish
            // writing without blocking on a full redirected pipe.
            string output = await proc.StandardOutput.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct);
            bool anyTrimDisabled = false;
            foreach (var line in output.Split('\n'))
            {
                string l = line.Trim();
                // Only NTFS and ReFS lines are inspected. A value starting with 1 after the equals
                // sign on any of them, as in NTFS DisableDeleteNotify = 1, sets the flag.
                if ((l.StartsWith("NTFS", StringComparison.OrdinalIgnoreCase) ||
                     l.StartsWith("REFS", StringComparison.OrdinalIgnoreCase)))
                {
                    // "DisableDeleteNotify = 0" means TRIM on; 1 means off.
                    int eq = l.IndexOf('=');
                    if (eq >= 0 && eq + 1 < l.Length &&
                        l.Substring(eq + 1).TrimStart().StartsWith('1'))
                        anyTrimDisabled = true;
                }
            }
            if (anyTrimDisabled)
                return new[] { new DiagnosticFinding(
                    DiagnosticCategory.Storage, DiagnosticSeverity.Warning,
                    Strings.T("diag.storage.trim.title"),
                    Strings.T("diag.storage.trim.desc"),
                    Strings.T("diag.storage.trim.rec")) };
        }
        catch { }
        // Reached when no inspected line shows 1, when no line matched, or when starting, reading
        // or cancellation threw, since the catch takes every exception.
        return Array.Empty<DiagnosticFinding>();
    }
}
