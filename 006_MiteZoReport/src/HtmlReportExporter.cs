/*
 * Renders a system snapshot, sensor readings and optional benchmark and diagnostic data as a
 * single HTML page, builds it in a StringBuilder, then writes it as UTF-8 to the caller's stream.
 * ExportAsync forwards to ExportSectionsAsync, which sets up a default translator and hands over
 * to BuildHtml. BuildHtml writes the head with the inline stylesheet, then each enabled block in a
 * fixed order: diagnostics, system, CPU, memory, GPU, storage, sensors, benchmarks and footer.
 * Section renders the key/value blocks, and Esc HTML-encodes values. The memory, GPU, storage,
 * sensor and benchmark tables are skipped when they have no rows.
 */
using System.Globalization;
using System.Net;
using System.Text;
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;
using MiteZo.Core.Util;

namespace MiteZo.Report;

/// <summary>
/// Self-contained HTML report exporter. Single file, inline CSS, no
/// external dependencies. The document language follows
/// <see cref="CultureInfo.CurrentUICulture"/> and labels come from the
/// supplied translator.
/// </summary>
public sealed class HtmlReportExporter : IReportExporter
{
    public string FormatName => "HTML";
    public string FileExtension => ".html";

    /// <summary>
    /// Inlined into the style element. The .findings li rule sets the left border width, and each
    /// sev-* class sets its colour. These classes match the lowercase severity names that the
    /// findings list writes.
    /// </summary>
    private const string Css = """

        * { box-sizing: border-box; }
        body { font-family: 'Pretendard', 'Segoe UI', sans-serif; background:#0E1116; color:#E6EAF2; margin:0; padding:32px; }
        header { border-bottom:1px solid #2A3441; padding-bottom:16px; margin-bottom:24px; }
        h1 { color:#00D4FF; margin:0 0 8px; }
        h2 { color:#9CA3AF; font-size:14px; text-transform:uppercase; letter-spacing:1px; margin:24px 0 8px; }
        .meta { color:#6B7280; font-size:13px; }
        section { background:#161B22; border:1px solid #2A3441; border-radius:8px; padding:16px; margin-bottom:12px; }
        .kv { display:grid; grid-template-columns:200px 1fr; gap:6px 16px; margin:0; }
        .kv dt { color:#9CA3AF; }
        .kv dd { color:#E6EAF2; margin:0; }
        table { width:100%; border-collapse:collapse; font-size:13px; }
        th { text-align:left; color:#9CA3AF; padding:6px; border-bottom:1px solid #2A3441; }
        td { padding:6px; border-bottom:1px solid #1F2530; }
        .findings { list-style:none; padding:0; }
        .findings li { padding:12px; margin-bottom:8px; border-radius:6px; border-left:4px solid; background:#0F141A; }
        .findings .desc { color:#B0B7C2; font-size:13px; }
        .sev-ok { border-color:#34D399; }
        .sev-info { border-color:#60A5FA; }
        .sev-warning { border-color:#FBBF24; }
        .sev-critical { border-color:#EF4444; background:#2A1318; }
        footer { color:#6B7280; font-size:12px; text-align:center; margin-top:32px; }

        """;

    public async Task ExportAsync(
        Stream output,
        SystemSnapshot snapshot,
        IReadOnlyList<SensorReading> sensors,
        BenchmarkSession? bench = null,
        DiagnosticReport? diag = null,
        CancellationToken ct = default)
    {
        // No translator is passed, so labels come from Strings.T and no section is filtered out.
        await ExportSectionsAsync(output, snapshot, sensors, bench, diag, sections: null, translator: null, ct);
    }

    public async Task ExportSectionsAsync(
        Stream output,
        SystemSnapshot snapshot,
        IReadOnlyList<SensorReading> sensors,
        BenchmarkSession? bench = null,
        DiagnosticReport? diag = null,
        string[]? sections = null,
        Func<string, string>? translator = null,
        CancellationToken ct = default)
    {
        // The 16 KB starting capacity only saves early reallocations, and the builder grows past
        // it as needed.
        var sb = new StringBuilder(16 * 1024);
        // Translated labels + section filter. `null` sections = include all. Without a translator a
        // key that Strings.T leaves untranslated gives null, so the readable fallback is written.
        translator ??= k => Strings.T(k) is var t && t != k ? t : null!;
        // The whole document is built in memory before any byte is written. An exception during
        // building therefore leaves the output stream untouched.
        BuildHtml(sb, snapshot, sensors, bench, diag, sections, translator);
        // UTF-8 matches the charset declared in the head. GetBytes emits no byte-order mark.
        var bytes = Encoding.UTF8.GetBytes(sb.ToString());
        // The token only cancels the write and the flush. Building the HTML is not cancellable.
        await output.WriteAsync(bytes, ct);
        await output.FlushAsync(ct);
    }

    /// <summary>
    /// T is the translator. Labels with a `??` fallback get readable text when T returns null. The
    /// sysinfo.* labels have no fallback and pass straight through.
    /// </summary>
    private static void BuildHtml(StringBuilder sb, SystemSnapshot s, IReadOnlyList<SensorReading> sensors,
        BenchmarkSession? bench, DiagnosticReport? diag, string[]? sections, Func<string, string> T)
    {
        // Case-insensitive membership test. For example, sections {"CPU"} enables only the "cpu"
        // block, an empty array enables none, and null enables all.
        bool All(string name) => sections is null || sections.Contains(name, StringComparer.OrdinalIgnoreCase);
        // The lang attribute takes the two-letter code of the UI culture, so a ko-KR culture gives
        // "ko".
        sb.AppendFormat("<!doctype html><html lang=\"{0}\"><head><meta charset=\"utf-8\"/>",
            CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
        // The fallback only applies when the translator returns null. The translated string is
        // inserted without HTML encoding.
        sb.AppendFormat("<title>{0}</title>", T("report.title_file") ?? "MiteZo Report");
        sb.AppendLine("<style>"); sb.AppendLine(Css); sb.AppendLine("</style></head><body>");
        sb.AppendFormat("<header><h1>{0}</h1>", T("report.title_header") ?? "MiteZo Diagnostic Report");
        // The computer name is encoded, but the labels around it are inserted as the translator
        // returns them.
        sb.AppendFormat("<p class=\"meta\">{0}: {1:yyyy-MM-dd HH:mm} UTC · {2}: {3}</p>",
            T("report.label_generated") ?? "Generated",
            s.CapturedAtUtc,
            T("report.label_computer") ?? "Computer",
            Esc(s.Os.ComputerName));
        sb.AppendLine("</header>");

        // Diagnostic findings (if present)
        if (diag is not null && All("diag"))
        {
            // Findings are listed in the order diag.Findings yields them. No sorting by severity
            // is done.
            sb.AppendFormat("<section><h2>{0}</h2><ul class=\"findings\">", T("report.section_diag_summary") ?? "Diagnostic Summary");
            foreach (var f in diag.Findings)
            {
                // Severity is written twice. Its lowercase form becomes the CSS class, and its
                // enum name goes in brackets. For example, Critical gives class "sev-critical" and
                // the text "[Critical]".
                sb.AppendFormat(
                    "<li class=\"sev-{0}\"><strong>[{1}]</strong> {2}<br/><span class=\"desc\">{3}</span>",
                    f.Severity.ToString().ToLowerInvariant(),
                    f.Severity,
                    Esc(f.Title),
                    Esc(f.Description));
                // The recommendation line is appended only when the text is neither null nor
                // empty.
                if (!string.IsNullOrEmpty(f.Recommendation))
                    sb.AppendFormat("<br/><em>Rx:</em> {0}", Esc(f.Recommendation));
                sb.AppendLine("</li>");
            }
            sb.AppendLine("</ul></section>");
        }

        // System overview
        if (All("system"))
        {
        // Section encodes titles and keys itself, so these labels are HTML-encoded, unlike the
        // AppendFormat headings. A null label becomes empty through Esc.
        Section(sb, T("sysinfo.section_os"), new[]
        {
            (T("sysinfo.label_os"), $"{s.Os.Caption} ({s.Os.Architecture}) build {s.Os.BuildNumber}"),
            (T("sysinfo.label_secure_boot"), s.Bios.SecureBootEnabled ? "Enabled" : "Disabled"),
            (T("sysinfo.label_tpm"), s.Bios.TpmPresent ? "Present" : "Absent"),
        });

        // The version row joins the BIOS manufacturer and the BIOS version with a single space.
        Section(sb, T("sysinfo.section_mb"), new[]
        {
            (T("sysinfo.label_manufacturer"), s.Motherboard.Manufacturer),
            (T("sysinfo.label_product"), s.Motherboard.Product),
            (T("sysinfo.label_version"), s.Bios.Manufacturer + " " + s.Bios.Version),
            (T("sysinfo.label_rel_date"), s.Bios.ReleaseDate),
        });
        }

        // CPUs
        if (All("cpu"))
        foreach (var cpu in s.Cpus)
        {
            // One section is written per CPU, in s.Cpus order. The heading uses the CPU name
            // instead of a translated key. The cores/threads label joins two translated labels
            // around " / ".
            Section(sb, $"CPU — {cpu.Name}", new[]
            {
                (T("sysinfo.label_arch"), cpu.Architecture),
                (T("sysinfo.label_cores") + " / " + T("sysinfo.label_threads"), $"{cpu.NumberOfCores} / {cpu.NumberOfLogicalProcessors}"),
                (T("sysinfo.label_clock"), $"{cpu.MaxClockSpeedMhz} MHz"),
                ("L2 / L3", $"{cpu.L2CacheSizeKb} KB / {cpu.L3CacheSizeKb} KB"),
                (T("sysinfo.label_socket"), cpu.Socket),
            });
        }

        // Memory table
        if (s.MemoryModules.Count > 0 && All("memory"))
        {
            sb.AppendFormat("<section><h2>{0}</h2><table><thead><tr>", T("report.section_memory") ?? "Memory Modules");
            // "PN" is a fixed header that is never translated. Header cells are written without
            // encoding.
            string[] headers = { T("sysinfo.label_type"), T("sysinfo.label_speed"), T("sysinfo.label_size"), T("sysinfo.label_manufacturer"), "PN" };
            foreach (var h in headers) sb.AppendFormat("<th>{0}</th>", h);
            sb.AppendLine("</tr></thead><tbody>");
            foreach (var m in s.MemoryModules)
            {
                // The speed cell always gets the " MT/s" suffix, and capacity goes through
                // ByteFormat.Human.
                sb.AppendFormat(
                    "<tr><td>{0}</td><td>{1} MT/s</td><td>{2}</td><td>{3}</td><td>{4}</td></tr>",
                    Esc(m.MemoryType), m.ConfiguredSpeedMTs,
                    ByteFormat.Human(m.CapacityBytes, 2),
                    Esc(m.Manufacturer), Esc(m.PartNumber));
            }
            sb.AppendLine("</tbody></table></section>");
        }

        // GPUs
        if (s.Gpus.Count > 0 && All("gpu"))
        {
            sb.AppendFormat("<section><h2>{0}</h2><table><thead><tr>", T("report.section_gpu") ?? "GPU");
            string[] headers = { T("sysinfo.label_name"), T("sysinfo.label_driver"), T("sysinfo.label_vram"), T("sysinfo.label_resolution") };
            foreach (var h in headers) sb.AppendFormat("<th>{0}</th>", h);
            sb.AppendLine("</tr></thead><tbody>");
            foreach (var g in s.Gpus)
            {
                // Resolution and refresh rate share one cell. For example, resolution R with rate
                // 144 gives "R @ 144Hz".
                sb.AppendFormat(
                    "<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3} @ {4}Hz</td></tr>",
                    Esc(g.Name), Esc(g.DriverVersion), ByteFormat.Human(g.AdapterRamBytes, 2),
                    Esc(g.CurrentResolution), g.CurrentRefreshRateHz);
            }
            sb.AppendLine("</tbody></table></section>");
        }

        // Storage
        if (s.Storage.Count > 0 && All("storage"))
        {
            sb.AppendFormat("<section><h2>{0}</h2><table><thead><tr>", T("report.section_storage") ?? "Storage");
            string[] headers = { T("sysinfo.label_product"), T("sysinfo.label_interface"), T("sysinfo.label_size"), "FW", T("sysinfo.label_status") };
            foreach (var h in headers) sb.AppendFormat("<th>{0}</th>", h);
            sb.AppendLine("</tr></thead><tbody>");
            foreach (var d in s.Storage)
            {
                sb.AppendFormat(
                    "<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td></tr>",
                    Esc(d.Model), Esc(d.InterfaceType), ByteFormat.Human(d.SizeBytes, 2), Esc(d.Firmware), Esc(d.Status));
            }
            sb.AppendLine("</tbody></table></section>");
        }

        // Sensors snapshot
        if (sensors.Count > 0 && All("sensors"))
        {
            sb.AppendFormat("<section><h2>{0}</h2><table><thead><tr>", T("report.section_sensors") ?? "Sensors (live)");
            string[] headers = { T("report.col_hardware") ?? "Hardware", T("report.col_sensor") ?? "Sensor", T("report.col_value") ?? "Value", "Min", "Max" };
            foreach (var h in headers) sb.AppendFormat("<th>{0}</th>", h);
            sb.AppendLine("</tr></thead><tbody>");
            // Readings are sorted by hardware kind, then hardware name, then sensor name, so rows
            // group by device whatever the input order. OrderBy yields a new sequence, so the
            // caller's list is left as it is.
            foreach (var r in sensors.OrderBy(r => r.HardwareKind).ThenBy(r => r.HardwareName).ThenBy(r => r.Name))
            {
                // A missing Min or Max shows an em dash. A present value is formatted through the
                // reading's Kind before encoding.
                sb.AppendFormat(
                    "<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td></tr>",
                    Esc(r.HardwareName), Esc(r.Name), Esc(r.FormattedValue),
                    r.Min is { } mn ? Esc(r.Kind.Format(mn)) : "—",
                    r.Max is { } mx ? Esc(r.Kind.Format(mx)) : "—");
            }
            sb.AppendLine("</tbody></table></section>");
        }

        // Benchmarks
        if (bench is not null && bench.Results.Count > 0 && All("bench"))
        {
            sb.AppendFormat("<section><h2>{0}</h2><table><thead><tr>", T("report.section_benchmarks") ?? "Benchmarks");
            string[] headers = { T("report.col_test") ?? "Test", T("report.col_subject") ?? "Subject", T("report.col_score") ?? "Score", T("report.col_duration") ?? "Duration" };
            foreach (var h in headers) sb.AppendFormat("<th>{0}</th>", h);
            sb.AppendLine("</tr></thead><tbody>");
            foreach (var r in bench.Results)
            {
                // AppendFormat uses the current culture here, so the decimal separator follows it.
                // F2 rounds to two places, so 12.3456 seconds is written as "12.35s". The Kind
                // enum name is written unencoded.
                sb.AppendFormat(
                    "<tr><td>{0}</td><td>{1}</td><td>{2:F2} {3}</td><td>{4:F2}s</td></tr>",
                    r.Kind, Esc(r.SubjectName), r.Score, Esc(r.Unit), r.Duration.TotalSeconds);
            }
            sb.AppendLine("</tbody></table></section>");
        }

        // The fallback footer contains markup. It is inserted raw, so the <strong> tag renders as
        // bold.
        sb.AppendFormat("<footer><p>{0}</p></footer>",
            T("report.footer") ?? "Generated by <strong>MiteZo</strong> · 100% Free PC Diagnostic Suite");
        sb.AppendLine("</body></html>");
    }

    /// <summary>
    /// Writes an h2 heading and a definition list styled by the .kv two-column grid. The title,
    /// every key and every value are encoded.
    /// </summary>
    private static void Section(StringBuilder sb, string title, IEnumerable<(string k, string v)> rows)
    {
        sb.AppendFormat("<section><h2>{0}</h2><dl class=\"kv\">", Esc(title));
        foreach (var (k, v) in rows)
            sb.AppendFormat("<dt>{0}</dt><dd>{1}</dd>", Esc(k), Esc(v));
        sb.AppendLine("</dl></section>");
    }

    /// <summary>
    /// A null input becomes an empty string, so callers never need their own null checks.
    /// Characters such as &lt;, &gt;, &amp; and quotes become entities.
    /// </summary>
    private static string Esc(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);
}
