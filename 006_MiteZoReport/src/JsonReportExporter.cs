/*
 * Serializes the snapshot, sensors, benchmark and diagnostic data as indented JSON inside an
 * envelope that also carries the tool name, a version, the UTC export time and a content hash.
 * Null members, such as an absent bench or diag, are left out of the output.
 */
using System.Text.Json;
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;
using MiteZo.Report.Verification;

namespace MiteZo.Report;

public sealed class JsonReportExporter : IReportExporter
{
    public string FormatName => "JSON";
    public string FileExtension => ".json";

    public async Task ExportAsync(
        Stream output,
        SystemSnapshot snapshot,
        IReadOnlyList<SensorReading> sensors,
        BenchmarkSession? bench = null,
        DiagnosticReport? diag = null,
        CancellationToken ct = default)
    {
        // Stamp the hash of the canonical form into the envelope so the
        // report can later be checked for tampering.
        string? sig = ReportSigner.ComputeContentHash(
            ReportSigner.BuildCanonicalForm(snapshot, bench, diag));
        // The signature covers only the snapshot, bench and diag. Sensors and generatedUtc can
        // therefore differ without changing it.
        var env = new
        {
            tool = "MiteZo",
            version = "0.3.1-alpha",
            generatedUtc = DateTime.UtcNow,
            signature = sig,
            system = snapshot,
            sensors,
            benchmarks = bench,
            diagnostic = diag,
        };
        await JsonSerializer.SerializeAsync(output, env, Opts, ct);
    }

    private static readonly JsonSerializerOptions Opts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
}
