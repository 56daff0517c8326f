/*
 * Grades crash history by counting .dmp files in the minidump folder and how many of them were
 * written in the last 30 days. The work runs synchronously and is wrapped in a completed task.
 * File-system exceptions become Info findings instead of reaching the caller.
 */
using System.Runtime.Versioning;
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;

namespace MiteZo.Diagnose;

[SupportedOSPlatform("windows")]
public sealed class BsodDiagnostic : IDiagnostic
{
    public DiagnosticCategory Category => DiagnosticCategory.Bsod;
    public string DisplayName => Core.Util.Strings.T("diag.name.bsod");

    private static readonly string[] DumpDirs = { @"C:\Windows\Minidump", @"C:\Windows\memory.dmp" };

    public Task<IReadOnlyList<DiagnosticFinding>> RunAsync(SystemSnapshot snapshot, IReadOnlyList<SensorReading> sensors, CancellationToken ct = default)
    {
        var results = new List<DiagnosticFinding>();

        try
        {
            var dir = DumpDirs[0];
            // A missing folder returns an empty list, while an existing folder with no dumps
            // returns an Ok finding that names the folder.
            if (!Directory.Exists(dir))
            {
                return Task.FromResult<IReadOnlyList<DiagnosticFinding>>(results);
            }

            // The files are sorted newest first so that dumps[0] is the latest crash, which every
            // non-empty branch below reports.
            var dumps = Directory.GetFiles(dir, "*.dmp")
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .ToList();

            if (dumps.Count == 0)
            {
                results.Add(new DiagnosticFinding(
                    Category,
                    DiagnosticSeverity.Ok,
                    Core.Util.Strings.T("diag.bsod.ok.title"),
                    string.Format(Core.Util.Strings.T("diag.bsod.ok.desc"), dir)));
                return Task.FromResult<IReadOnlyList<DiagnosticFinding>>(results);
            }

            // Age is measured against UTC write times, so a dump written 31 days ago falls outside
            // the window but still counts in dumps.
            var recent = dumps.Where(f => (DateTime.UtcNow - f.LastWriteTimeUtc).TotalDays <= 30).ToList();
            var lastDump = dumps[0];

            // Three or more recent dumps give Critical and one or two give Warning. When all dumps
            // are older than 30 days the result is Info, with the days since the last one
            // truncated by the int cast, so 45.9 days shows as 45.
            if (recent.Count >= 3)
            {
                results.Add(new DiagnosticFinding(
                    Category,
                    DiagnosticSeverity.Critical,
                    string.Format(Core.Util.Strings.T("diag.bsod.crit.title"), recent.Count),
                    string.Format(Core.Util.Strings.T("diag.bsod.crit.desc"), lastDump.LastWriteTime, lastDump.Name),
                    Core.Util.Strings.T("diag.bsod.crit.rec")));
            }
            else if (recent.Count >= 1)
            {
                results.Add(new DiagnosticFinding(
                    Category,
                    DiagnosticSeverity.Warning,
                    string.Format(Core.Util.Strings.T("diag.bsod.warn.title"), recent.Count),
                    string.Format(Core.Util.Strings.T("diag.bsod.warn.desc"), lastDump.LastWriteTime),
                    Core.Util.Strings.T("diag.bsod.warn.rec")));
            }
            else
            {
                results.Add(new DiagnosticFinding(
                    Category,
                    DiagnosticSeverity.Info,
                    Core.Util.Strings.T("diag.bsod.info.title"),
                    string.Format(Core.Util.Strings.T("diag.bsod.info.desc"), lastDump.LastWriteTime, (int)(DateTime.UtcNow - lastDump.LastWriteTimeUtc).TotalDays)));
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Access denial on the dump folder gets its own finding with a recommendation. Any
            // other exception falls through to the generic handler, which reports only the
            // exception message.
            results.Add(new DiagnosticFinding(
                Category,
                DiagnosticSeverity.Info,
                Core.Util.Strings.T("diag.bsod.denied.title"),
                Core.Util.Strings.T("diag.bsod.denied.desc"),
                Core.Util.Strings.T("diag.bsod.denied.rec")));
        }
        catch (Exception ex)
        {
            results.Add(new DiagnosticFinding(
                Category,
                DiagnosticSeverity.Info,
                Core.Util.Strings.T("diag.bsod.error.title"),
                ex.Message));
        }

        return Task.FromResult<IReadOnlyList<DiagnosticFinding>>(results);
    }
}
