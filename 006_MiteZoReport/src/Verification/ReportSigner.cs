/*
 * Builds a deterministic text form of a system snapshot plus optional benchmark and diagnostic
 * results, hashes it with SHA-256 into lowercase hex, and offers two display forms of that hex.
 * The expected order is BuildCanonicalForm, then ComputeContentHash on its result, then
 * ShortFingerprint or FormatHashWithSeparators on the hex. Collections are sorted before
 * serialization and formatted numbers use the invariant culture, so identical data yields
 * identical text and hash on any machine locale.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using MiteZo.Core.Models;

namespace MiteZo.Report.Verification;

/// <summary>
/// 리포트 본문의 SHA-256 해시를 계산한다. 머신 식별 정보 전체 포함해
/// 타인의 시스템 정보 가짜 리포트를 만들기 어렵게 강화.
/// </summary>
public static class ReportSigner
{
    public static string ComputeContentHash(string canonicalContent)
    {
        // A null input throws instead of being hashed as an empty string.
        if (canonicalContent is null) throw new ArgumentNullException(nameof(canonicalContent));
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(canonicalContent));
        return ToHex(bytes);
    }

    /// <summary>QR / 사용자 입력용 짧은 지문 (예: A1B2-C3D4-E5F6).</summary>
    public static string ShortFingerprint(string hash)
    {
        if (string.IsNullOrEmpty(hash)) return string.Empty;
        // Colons and dashes are stripped so an already grouped hash reduces to raw characters; a
        // 64-char hex hash then yields its first 12 characters as three groups, e.g.
        // "a1b2-c3d4-e5f6".
        var clean = hash.Replace(":", "").Replace("-", "");
        // Input shorter than 12 characters is returned ungrouped rather than padded.
        if (clean.Length < 12) return clean;
        return $"{clean.Substring(0, 4)}-{clean.Substring(4, 4)}-{clean.Substring(8, 4)}";
    }

    /// <summary>표시용으로 groupSize 글자마다 공백으로 분리.</summary>
    public static string FormatHashWithSeparators(string hash, int groupSize = 8)
    {
        if (string.IsNullOrEmpty(hash)) return string.Empty;
        // Initial capacity reserves roughly one extra character per group for the separators.
        var sb = new StringBuilder(hash.Length + hash.Length / groupSize);
        for (int i = 0; i < hash.Length; i++)
        {
            // A space goes before each group except the first: 64 characters with groupSize 8
            // become 8 groups joined by 7 spaces.
            if (i > 0 && i % groupSize == 0) sb.Append(' ');
            sb.Append(hash[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// 정규화 형태 — 정렬된 키:값 형태로 결정적(deterministic) 직렬화.
    /// 머신 식별 핵심 필드를 모두 포함해 위조 비용을 높임.
    /// </summary>
    public static string BuildCanonicalForm(SystemSnapshot s, BenchmarkSession? bench, DiagnosticReport? diag)
    {
        var sb = new StringBuilder(8 * 1024);
        var ci = CultureInfo.InvariantCulture;

        // The round-trip "O" format with invariant culture keeps the timestamp text identical
        // regardless of locale.
        sb.AppendLine($"capturedAt={s.CapturedAtUtc.ToString("O", ci)}");
        sb.AppendLine($"computer={s.Os.ComputerName}");
        sb.AppendLine($"os={s.Os.Caption}|{s.Os.BuildNumber}|{s.Os.Architecture}");
        sb.AppendLine($"bios={s.Bios.Manufacturer}|{s.Bios.Version}|{s.Bios.ReleaseDate}");
        sb.AppendLine($"motherboard={s.Motherboard.Manufacturer}|{s.Motherboard.Product}|{s.Motherboard.SerialNumber}");
        // Sorting makes the text independent of collection order; OrderBy is stable, so entries
        // with equal keys keep their source order.
        foreach (var c in s.Cpus.OrderBy(c => c.Name))
            sb.AppendLine($"cpu={c.Name}|{c.NumberOfCores}c/{c.NumberOfLogicalProcessors}t|{c.MaxClockSpeedMhz}MHz|{c.Socket}");
        foreach (var m in s.MemoryModules.OrderBy(m => m.DeviceLocator).ThenBy(m => m.SerialNumber))
            sb.AppendLine($"ram={m.DeviceLocator}|{m.MemoryType}|{m.CapacityBytes}|{m.ConfiguredSpeedMTs}MTs|{m.Manufacturer}|{m.PartNumber}");
        foreach (var g in s.Gpus.OrderBy(g => g.Name))
            sb.AppendLine($"gpu={g.Name}|{g.AdapterRamBytes}|{g.DriverVersion}");
        foreach (var d in s.Storage.OrderBy(x => x.Model).ThenBy(x => x.SerialNumber))
            sb.AppendLine($"storage={d.Model}|{d.SerialNumber}|{d.SizeBytes}|{d.InterfaceType}|{d.Status}");
        if (s.Battery is not null)
            sb.AppendLine($"battery={s.Battery.DesignCapacityMwh}|{s.Battery.FullChargeCapacityMwh}|{s.Battery.WearLevelPercent.ToString("F2", ci)}");

        // Benchmark results are ordered by the numeric value of their Kind, and scores use four
        // fixed decimals so formatting stays stable.
        if (bench is not null)
            foreach (var r in bench.Results.OrderBy(r => (int)r.Kind))
                sb.AppendLine($"bench={r.Kind}|{r.Score.ToString("F4", ci)}|{r.Unit}");

        if (diag is not null) sb.AppendLine($"diagOverall={diag.Overall}");

        return sb.ToString();
    }

    private static string ToHex(byte[] bytes)
    {
        // Each byte becomes two characters, high nibble first: 0x3F gives "3f", so a 32-byte
        // SHA-256 digest gives 64 characters.
        Span<char> chars = stackalloc char[bytes.Length * 2];
        const string hex = "0123456789abcdef";
        for (int i = 0; i < bytes.Length; i++)
        {
            chars[i * 2] = hex[bytes[i] >> 4];
            chars[i * 2 + 1] = hex[bytes[i] & 0xF];
        }
        return new string(chars);
    }
}
