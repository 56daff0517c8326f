/*
 * Writes a self-contained dark-themed HTML report of a system snapshot to a stream as UTF-8.
 * ExportAsync first obtains the canonical text and SHA-256 hash from ReportSigner and builds a QR
 * code carrying computer name, capture time and hash. It then hands everything to BuildHtml, which
 * emits the inline CSS, watermark, header, hash box, hardware sections, findings and footer in
 * that order. Section and Table are shared helpers for key/value lists and grid tables, and they
 * pass snapshot values through Esc for HTML encoding.
 */
using System.Net;
using System.Text;
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;
using MiteZo.Core.Util;
using MiteZo.Report.Verification;

namespace MiteZo.Report;

/// <summary>
/// HTML 리포트 — 항상 Cyber Navy 다크 테마.
/// 워터마크("MITEZO VERIFIED") 와 QR 코드 (시스템 정보 + 해시 임베드) 는 항상 포함된다.
/// </summary>
public sealed class VerifiedHtmlReportExporter : IReportExporter
{
    public string FormatName => "Verified HTML";
    public string FileExtension => ".html";

    /// <summary>
    /// The whole document is built in memory before anything is written, so cancellation is only
    /// observed by the write and flush; the output stream is not disposed and stays owned by the
    /// caller.
    /// </summary>
    public async Task ExportAsync(Stream output, SystemSnapshot snapshot,
        IReadOnlyList<SensorReading> sensors,
        BenchmarkSession? bench = null, DiagnosticReport? diag = null,
        CancellationToken ct = default)
    {
        // The hash is taken over the canonical text, not the HTML, so only fields serialized there
        // affect it; values shown only in the HTML, such as GPU resolution or storage firmware, do
        // not change it.
        var canonical = ReportSigner.BuildCanonicalForm(snapshot, bench, diag);
        var hash = ReportSigner.ComputeContentHash(canonical);
        var displayHash = ReportSigner.FormatHashWithSeparators(hash);
        var shortFp = ReportSigner.ShortFingerprint(hash);

        // QR 페이로드: 머신 + 캡처시각 + 해시 — 진품 검증에 사용
        var qrPayload = $"MiteZo|{snapshot.Os.ComputerName}|{snapshot.CapturedAtUtc:O}|{hash}";
        // Four pixels per module keeps the PNG small; the stylesheet displays it at a fixed 120px
        // square on a white background.
        var qrDataUri = QrCodeGenerator.ToPngDataUri(qrPayload, pixelsPerModule: 4);

        var sb = new StringBuilder(32 * 1024);
        BuildHtml(sb, snapshot, sensors, bench, diag, hash, displayHash, shortFp, qrDataUri);

        byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
        await output.WriteAsync(bytes, ct);
        await output.FlushAsync(ct);
    }

    private static void BuildHtml(StringBuilder sb,
        SystemSnapshot s, IReadOnlyList<SensorReading> sensors,
        BenchmarkSession? bench, DiagnosticReport? diag,
        string hash, string displayHash, string shortFp, string qrDataUri)
    {
        sb.AppendLine("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"/>");
        sb.AppendLine("<title>MiteZo Verified Report</title>");
        sb.AppendLine("<style>");
        sb.AppendLine(Css);
        sb.AppendLine("</style></head><body>");

        // 디폴트 다크 워터마크 — 모든 리포트에 포함
        sb.AppendLine("<div class=\"watermark\"><span>MITEZO&nbsp;VERIFIED</span></div>");

        // 헤더 + QR
        sb.AppendLine("<header>");
        sb.AppendLine("<div class=\"hdr-row\">");
        sb.AppendLine("<div class=\"hdr-text\">");
        sb.AppendLine("<h1>MiteZo Verified Report</h1>");
        // AppendFormat adds no newline, so consecutive elements share a line, which does not
        // affect HTML rendering.
        sb.AppendFormat("<p class=\"meta\">Generated: {0:yyyy-MM-dd HH:mm:ss} UTC · Computer: {1}</p>",
            s.CapturedAtUtc, Esc(s.Os.ComputerName));
        sb.AppendFormat("<p class=\"fp\">Short fingerprint: <strong>{0}</strong></p>", Esc(shortFp));
        sb.AppendLine("</div>");
        // The data URI is inserted without Esc; it consists of the fixed prefix and base64
        // characters, none of which end the quoted attribute.
        sb.AppendFormat("<img class=\"qr\" src=\"{0}\" alt=\"verification QR\"/>", qrDataUri);
        sb.AppendLine("</div>");
        sb.AppendLine("</header>");

        // 해시 박스
        sb.AppendLine("<section class=\"hashbox\">");
        sb.AppendLine("<h2>Tamper Verification</h2>");
        // The grouped hash sits in a pre element whose CSS allows breaking anywhere, so the long
        // string wraps inside the box.
        sb.AppendFormat("<p>SHA-256 content hash of this report:</p><pre class=\"hash\">{0}</pre>", Esc(displayHash));
        sb.AppendFormat("<p class=\"verify-help\">Verify integrity via the QR code or short fingerprint <strong>{0}</strong>. If the report content is altered, the hash changes.</p>", Esc(shortFp));
        sb.AppendLine("</section>");

        // 시스템/BIOS/SecureBoot/TPM
        Section(sb, "System", new (string, string)[] {
            ("OS", $"{s.Os.Caption} ({s.Os.Architecture}) build {s.Os.BuildNumber}"),
            ("Secure Boot", s.Bios.SecureBootEnabled ? "Enabled" : "Disabled"),
            ("TPM", s.Bios.TpmPresent ? "Present" : "—"),
        });
        Section(sb, "Motherboard / BIOS", new (string, string)[] {
            ("Manufacturer", s.Motherboard.Manufacturer),
            ("Model", s.Motherboard.Product),
            ("S/N", s.Motherboard.SerialNumber),
            ("BIOS", $"{s.Bios.Manufacturer} {s.Bios.Version} ({s.Bios.ReleaseDate})"),
        });

        // CPUs render in snapshot order, unlike the canonical form, which sorts them by name.
        foreach (var cpu in s.Cpus)
        {
            Section(sb, "CPU — " + cpu.Name, new (string, string)[] {
                ("Cores/Threads", $"{cpu.NumberOfCores} / {cpu.NumberOfLogicalProcessors}"),
                ("Max Clock", $"{cpu.MaxClockSpeedMhz} MHz"),
                ("Architecture", cpu.Architecture),
                ("Socket", cpu.Socket),
            });
        }

        // Empty collections produce no table at all rather than a table with only a header row.
        if (s.MemoryModules.Count > 0)
        {
            Table(sb, "Memory Modules", new[] { "Slot", "Type", "Speed", "Size", "Manufacturer", "P/N", "S/N" },
                s.MemoryModules.Select(m => new[] {
                    m.DeviceLocator, m.MemoryType, $"{m.ConfiguredSpeedMTs} MT/s",
                    ByteFormat.Human(m.CapacityBytes), m.Manufacturer, m.PartNumber, m.SerialNumber,
                }));
        }
        if (s.Gpus.Count > 0)
        {
            Table(sb, "GPU", new[] { "Name", "Driver", "VRAM", "Resolution" },
                s.Gpus.Select(g => new[] {
                    g.Name, g.DriverVersion, ByteFormat.Human(g.AdapterRamBytes),
                    $"{g.CurrentResolution} @ {g.CurrentRefreshRateHz}Hz",
                }));
        }
        if (s.Storage.Count > 0)
        {
            Table(sb, "Storage", new[] { "Model", "S/N", "Interface", "Size", "FW", "Status" },
                s.Storage.Select(st => new[] {
                    st.Model, st.SerialNumber, st.InterfaceType,
                    ByteFormat.Human(st.SizeBytes), st.Firmware, st.Status,
                }));
        }
        // The battery section needs a positive design capacity, while the canonical form includes
        // the battery whenever it is non-null; wear level here uses one decimal in the current
        // culture.
        if (s.Battery is { DesignCapacityMwh: > 0 })
        {
            Section(sb, "Battery", new (string, string)[] {
                ("Chemistry", s.Battery.Chemistry),
                ("Design Capacity", $"{s.Battery.DesignCapacityMwh} mWh"),
                ("Full Charge Capacity", $"{s.Battery.FullChargeCapacityMwh} mWh"),
                ("Wear Level", $"{s.Battery.WearLevelPercent:F1}%"),
            });
        }

        // The property pattern also rejects a null diag, so no empty findings list is rendered.
        if (diag is { Findings.Count: > 0 })
        {
            sb.AppendLine("<section><h2>Diagnostic Results</h2><ul class=\"findings\">");
            foreach (var f in diag.Findings)
            {
                // The lowercased severity selects one of the sev-ok, sev-info, sev-warning or
                // sev-critical rules in Css; any other name gets only the default list-item
                // styling.
                sb.AppendFormat("<li class=\"sev-{0}\"><strong>[{1}]</strong> {2}<br/><span class=\"desc\">{3}</span></li>",
                    f.Severity.ToString().ToLowerInvariant(), f.Severity, Esc(f.Title), Esc(f.Description));
            }
            sb.AppendLine("</ul></section>");
        }

        sb.AppendLine("<footer>");
        sb.AppendLine("<p>This report was generated by <strong>MiteZo</strong>, a free tool · https://www.product.example</p>");
        // The footer repeats the full hash without separators, in small low-contrast monospace.
        sb.AppendFormat("<p class=\"footer-hash\">{0}</p>", Esc(hash));
        sb.AppendLine("</footer>");

        sb.AppendLine("</body></html>");
    }

    /// <summary>
    /// Title, keys and values are all encoded, and a null value renders as an empty dd.
    /// </summary>
    private static void Section(StringBuilder sb, string title, IEnumerable<(string, string)> rows)
    {
        sb.AppendFormat("<section><h2>{0}</h2><dl class=\"kv\">", Esc(title));
        foreach (var (k, v) in rows) sb.AppendFormat("<dt>{0}</dt><dd>{1}</dd>", Esc(k), Esc(v));
        sb.AppendLine("</dl></section>");
    }

    /// <summary>
    /// Cells are written exactly as each row array gives them, so a row's length is not checked
    /// against the header count; null cells become empty.
    /// </summary>
    private static void Table(StringBuilder sb, string title, string[] headers, IEnumerable<string[]> rows)
    {
        sb.AppendFormat("<section><h2>{0}</h2><table><thead><tr>", Esc(title));
        foreach (var h in headers) sb.AppendFormat("<th>{0}</th>", Esc(h));
        sb.AppendLine("</tr></thead><tbody>");
        foreach (var r in rows)
        {
            sb.Append("<tr>");
            foreach (var c in r) sb.AppendFormat("<td>{0}</td>", Esc(c ?? string.Empty));
            sb.AppendLine("</tr>");
        }
        sb.AppendLine("</tbody></table></section>");
    }

    /// <summary>
    /// Null becomes an empty string before encoding, so callers may pass nullable model fields
    /// directly.
    /// </summary>
    private static string Esc(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);

    /// <summary>
    /// The stylesheet is embedded verbatim so the report needs no external files; severity and
    /// watermark classes here must match the names emitted by BuildHtml.
    /// </summary>
    private const string Css = @"
* { box-sizing: border-box; }
body { font-family: 'Pretendard', 'Segoe UI', sans-serif; background:#0E1116; color:#E6EAF2; margin:0; padding:32px; position:relative; overflow-x:hidden; }
.watermark { position:fixed; top:0; left:0; right:0; bottom:0; pointer-events:none; z-index:0;
             display:flex; align-items:center; justify-content:center; overflow:hidden; }
.watermark span { font-size:96px; color:rgba(0,212,255,0.05); transform:rotate(-30deg); white-space:nowrap;
                  font-weight:800; letter-spacing:8px; }
header, section, footer { position:relative; z-index:1; }
header { border-bottom:1px solid #2A3441; padding-bottom:16px; margin-bottom:24px; }
.hdr-row { display:flex; gap:24px; align-items:flex-start; }
.hdr-text { flex:1; }
.qr { width:120px; height:120px; background:#fff; padding:6px; border-radius:8px; }
h1 { color:#00D4FF; margin:0 0 8px; }
h2 { color:#9CA3AF; font-size:14px; text-transform:uppercase; letter-spacing:1px; margin:24px 0 8px; }
.meta { color:#6B7280; font-size:13px; margin:0 0 4px; }
.fp { color:#E6EAF2; font-size:14px; margin:8px 0 0; }
.fp strong { color:#00D4FF; font-family:Consolas, monospace; }
section { background:#161B22; border:1px solid #2A3441; border-radius:8px; padding:16px; margin-bottom:12px; }
.hashbox { background:#0F141A; border-color:#00D4FF44; }
.hash { background:#0B0E13; color:#00D4FF; padding:12px; border-radius:6px; word-wrap:break-word; word-break:break-all;
        font-family:Consolas, monospace; font-size:12px; }
.verify-help { color:#9CA3AF; font-size:12px; margin:8px 0 0; }
.kv { display:grid; grid-template-columns:160px 1fr; gap:6px 16px; margin:0; }
.kv dt { color:#9CA3AF; }
.kv dd { color:#E6EAF2; margin:0; }
table { width:100%; border-collapse:collapse; font-size:13px; }
th { text-align:left; color:#9CA3AF; padding:6px; border-bottom:1px solid #2A3441; font-size:11px; }
td { padding:6px; border-bottom:1px solid #1F2530; }
.findings { list-style:none; padding:0; }
.findings li { padding:12px; margin-bottom:8px; border-radius:6px; border-left:4px solid; background:#0F141A; }
.findings .desc { color:#B0B7C2; font-size:13px; }
.sev-ok { border-color:#34D399; }
.sev-info { border-color:#60A5FA; }
.sev-warning { border-color:#FBBF24; }
.sev-critical { border-color:#EF4444; background:#2A1318; }
footer { color:#6B7280; font-size:12px; text-align:center; margin-top:32px; }
.footer-hash { font-family:Consolas, monospace; font-size:10px; color:#3A4453; margin-top:4px; }
";
}
