using System.Text;
using System.Text.Json;
using MiteZo.Core.Models;
using MiteZo.Report;
using MiteZo.Report.Verification;

namespace MiteZo.Tests;

public class ReportTests
{
    private static SystemSnapshot Snapshot() => new()
    {
        CapturedAtUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc),
        Os = new OsInfo { ComputerName = "PC<1>", Caption = "Windows 11", BuildNumber = "26100", Architecture = "64-bit" },
        Cpus = [new CpuInfo { Name = "Fast <CPU> & Co", NumberOfCores = 8, NumberOfLogicalProcessors = 16, MaxClockSpeedMhz = 4200 }],
        Storage = [new StorageInfo { Model = "Disk One", SerialNumber = "S1", SizeBytes = 1_000_000_000 }],
    };

    private static async Task<string> Render(Func<Stream, Task> export)
    {
        using var ms = new MemoryStream();
        await export(ms);
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    [Fact]
    public async Task Html_KeepsOnlyChosenSections_AndEscapesValues()
    {
        var html = await Render(s => new HtmlReportExporter().ExportSectionsAsync(s, Snapshot(), [],
            sections: ["CPU"], translator: k => "T:" + k));

        Assert.Contains("CPU — Fast &lt;CPU&gt; &amp; Co", html);
        Assert.Contains("PC&lt;1&gt;", html);
        Assert.DoesNotContain("Disk One", html);
        Assert.DoesNotContain("<CPU>", html);
        Assert.Contains("T:report.title_header", html);

        var plain = await Render(s => ((MiteZo.Core.Abstractions.IReportExporter)new HtmlReportExporter()).ExportAsync(s, Snapshot(), []));
        Assert.Contains("<h1>MiteZo Diagnostic Report</h1>", plain);
        Assert.DoesNotContain("report.title_header", plain);
    }

    [Fact]
    public async Task VerifiedHtml_CarriesSignerHashOfCanonicalForm_AndQr()
    {
        var snap = Snapshot();
        var diag = new DiagnosticReport { Findings = [new(DiagnosticCategory.Storage, DiagnosticSeverity.Warning, "t", "d")] };

        var html = await Render(s => new VerifiedHtmlReportExporter().ExportAsync(s, snap, [], null, diag));

        var hash = ReportSigner.ComputeContentHash(ReportSigner.BuildCanonicalForm(snap, null, diag));
        Assert.Contains($"<p class=\"footer-hash\">{hash}</p>", html);
        Assert.Contains(ReportSigner.ShortFingerprint(hash), html);
        Assert.Contains("src=\"data:image/png;base64,", html);
    }

    [Fact]
    public async Task Json_IsSigned_AndLeavesNullMembersOut()
    {
        var snap = Snapshot();

        var json = await Render(s => new JsonReportExporter().ExportAsync(s, snap, []));

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        Assert.Equal(ReportSigner.ComputeContentHash(ReportSigner.BuildCanonicalForm(snap, null, null)),
            root.GetProperty("signature").GetString());
        Assert.False(root.TryGetProperty("benchmarks", out _));
        Assert.False(root.TryGetProperty("diagnostic", out _));
        Assert.False(root.GetProperty("system").TryGetProperty("Battery", out _));
        Assert.Equal("Disk One", root.GetProperty("system").GetProperty("Storage")[0].GetProperty("Model").GetString());
    }
}
