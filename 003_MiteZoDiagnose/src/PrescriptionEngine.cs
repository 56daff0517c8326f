/*
 * Turns the non-Info findings of a DiagnosticReport into Prescription items, optionally adds
 * hardware suggestions derived from a SystemSnapshot, then deduplicates and orders them. In
 * BuildFromFinding the finding's severity sets the urgency, and its affiliate anchor is passed to
 * the AffiliateLinkProvider to attach a product. The snapshot checks cover total and number of
 * memory modules, drive model and media strings, BIOS release date and Secure Boot state, and each
 * check adds at most one item. The bundle lists items with the highest urgency first.
 */
using MiteZo.Core.Models;
using MiteZo.Core.Util;

namespace MiteZo.Diagnose;

/// <summary>
/// Converts a DiagnosticReport + SystemSnapshot into a PrescriptionBundle ("処方箋").
/// Each prescription takes diagnostic findings and translates them into a user-facing
/// upgrade/action suggestion, ranked by urgency. System-level suggestions
/// (e.g. a single installed RAM module) are merged in too.
/// </summary>
public sealed class PrescriptionEngine
{
    private readonly AffiliateLinkProvider _affiliates;

    public PrescriptionEngine(AffiliateLinkProvider? affiliates = null)
    {
        // With no provider passed in, a default AffiliateLinkProvider is created here.
        _affiliates = affiliates ?? new AffiliateLinkProvider();
    }

    public PrescriptionBundle Generate(DiagnosticReport report, SystemSnapshot? snapshot = null)
    {
        var items = new List<Prescription>();

        foreach (var f in report.Findings)
        {
            // Info findings never become prescriptions, so BuildFromFinding's fallback arm never
            // sees Info from this path.
            if (f.Severity == DiagnosticSeverity.Info) continue;
            items.Add(BuildFromFinding(f));
        }

        // Without a snapshot, only finding-based items are produced.
        if (snapshot is not null)
            AddSystemLevelSuggestions(snapshot, items);

        // Remove duplicates by (Title + Urgency) and sort by urgency desc
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Where enumerates in insertion order, so the first item with a given title and urgency is
        // kept. Finding-based items come before system items and win a clash. Equal titles with
        // different urgencies are both kept.
        var rank = items.Where(p => seen.Add($"{p.Title}::{p.Urgency}")).ToList();
        // Items are sorted by urgency, then by source severity, each by its enum's underlying
        // value with the highest first. List.Sort is not stable, so items that tie on both keys
        // may change relative order.
        rank.Sort((a, b) =>
        {
            int u = b.Urgency.CompareTo(a.Urgency);
            if (u != 0) return u;
            return b.SourceSeverity.CompareTo(a.SourceSeverity);
        });

        return new PrescriptionBundle { Items = rank };
    }

    private Prescription BuildFromFinding(DiagnosticFinding f)
    {
        // Critical and Error give Strong, Warning gives Recommended, and Unknown or any other
        // value gives Optional.
        PrescriptionUrgency urgency = f.Severity switch
        {
            DiagnosticSeverity.Critical or DiagnosticSeverity.Error => PrescriptionUrgency.Strong,
            DiagnosticSeverity.Warning => PrescriptionUrgency.Recommended,
            DiagnosticSeverity.Unknown => PrescriptionUrgency.Optional,
            _ => PrescriptionUrgency.Optional,
        };
        var product = _affiliates.Resolve(f.AffiliateAnchor);
        // The recommendation is appended on its own arrow-prefixed line only when it has visible
        // text.
        string body = string.IsNullOrWhiteSpace(f.Recommendation)
            ? f.Description
            : $"{f.Description}\n→ {f.Recommendation}";

        return new Prescription(
            Title: f.Title,
            Body: body,
            Urgency: urgency,
            SourceSeverity: f.Severity,
            SystemCategory: f.Category,
            RecommendedProduct: product,
            AffiliateAnchor: f.AffiliateAnchor);
    }

    private void AddSystemLevelSuggestions(SystemSnapshot s, List<Prescription> items)
    {
        // Capacities of all modules are summed; an empty module list gives 0.
        ulong totalRamBytes = s.MemoryModules.Aggregate(0ul, (a, m) => a + m.CapacityBytes);
        // Converted with 1024³, so the figure is in binary gigabytes.
        double totalGB = totalRamBytes / 1024.0 / 1024.0 / 1024.0;

        // Zero total is skipped because it means no capacity was reported. Two 4 GiB modules give
        // 8.0, which is under 16 but not under 8, so the urgency is Optional; a single 4 GiB
        // module gives Recommended.
        if (totalRamBytes > 0 && totalGB < 16)
        {
            items.Add(new Prescription(
                Title: string.Format(Strings.T("rx.ram_low.title"), totalGB),
                Body: Strings.T("rx.ram_low.body"),
                Urgency: totalGB < 8 ? PrescriptionUrgency.Recommended : PrescriptionUrgency.Optional,
                SourceSeverity: DiagnosticSeverity.Unknown,
                SystemCategory: DiagnosticCategory.System,
                RecommendedProduct: _affiliates.Resolve("ram-upgrade"),
                AffiliateAnchor: "ram-upgrade"));
        }

        // This check ignores capacity, so a single small module can trigger both this and the
        // low-RAM item.
        if (s.MemoryModules.Count == 1)
        {
            items.Add(new Prescription(
                Title: Strings.T("rx.ram_single.title"),
                Body: Strings.T("rx.ram_single.body"),
                Urgency: PrescriptionUrgency.Optional,
                SourceSeverity: DiagnosticSeverity.Unknown,
                SystemCategory: DiagnosticCategory.System,
                RecommendedProduct: _affiliates.Resolve("ram-upgrade"),
                AffiliateAnchor: "ram-upgrade"));
        }

        bool ssdPresent = s.Storage.Any(LooksLikeSsd);
        // The HDD suggestion fires only when some drive looks like an HDD and none looks like an
        // SSD.
        bool anyHdd = s.Storage.Any(LooksLikeHdd) && !ssdPresent;
        if (anyHdd)
        {
            items.Add(new Prescription(
                Title: Strings.T("rx.hdd_system.title"),
                Body: Strings.T("rx.hdd_system.body"),
                Urgency: PrescriptionUrgency.Recommended,
                SourceSeverity: DiagnosticSeverity.Unknown,
                SystemCategory: DiagnosticCategory.Storage,
                RecommendedProduct: _affiliates.Resolve("ssd-upgrade"),
                AffiliateAnchor: "ssd-upgrade"));
        }

        // BIOS old (>= 3 yrs) → prescription to check firmware updates
        if (!string.IsNullOrEmpty(s.Bios.ReleaseDate) && s.Bios.ReleaseDate.Length >= 8)
        {
            // Only the leading eight characters are parsed as yyyyMMdd, which matches the start of
            // a CIM datetime string; a value that does not parse adds nothing.
            var ymd = s.Bios.ReleaseDate[..8];
            if (DateTime.TryParseExact(ymd, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var bios))
            {
                var age = DateTime.UtcNow - bios;
                // The threshold is 1095 days. The title shows whole years truncated, so 1400 days
                // displays as 3.
                if (age.TotalDays > 365 * 3)
                {
                    items.Add(new Prescription(
                        Title: string.Format(Strings.T("rx.bios_old.title"), (int)(age.TotalDays / 365)),
                        Body: Strings.T("rx.bios_old.body"),
                        Urgency: PrescriptionUrgency.Optional,
                        SourceSeverity: DiagnosticSeverity.Unknown,
                        SystemCategory: DiagnosticCategory.Bios,
                        RecommendedProduct: null,
                        AffiliateAnchor: null));
                }
            }
        }

        // Secure Boot being off always adds an Optional security item with no product.
        if (!s.Bios.SecureBootEnabled)
        {
            items.Add(new Prescription(
                Title: Strings.T("rx.secureboot_off.title"),
                Body: Strings.T("rx.secureboot_off.body"),
                Urgency: PrescriptionUrgency.Optional,
                SourceSeverity: DiagnosticSeverity.Unknown,
                SystemCategory: DiagnosticCategory.Security,
                RecommendedProduct: null,
                AffiliateAnchor: null));
        }

        // Both checks go only by substrings of the model or media-type text; nothing else about
        // the drive is examined.
        static bool LooksLikeSsd(StorageInfo si) =>
            si.Model.Contains("SSD", StringComparison.OrdinalIgnoreCase) ||
            si.Model.Contains("NVMe", StringComparison.OrdinalIgnoreCase) ||
            si.Model.Contains("M.2", StringComparison.OrdinalIgnoreCase);

        static bool LooksLikeHdd(StorageInfo si) =>
            si.Model.Contains("HDD", StringComparison.OrdinalIgnoreCase) ||
            si.MediaType.Contains("HDD", StringComparison.OrdinalIgnoreCase);
    }
}
