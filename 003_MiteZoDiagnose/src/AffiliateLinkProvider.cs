/*
 * Maps a product anchor string to an affiliate product record through a lookup table. The
 * constructor takes either a caller-supplied dictionary or a built-in catalog of nine entries.
 * Resolve is the lookup path and returns null rather than throwing for unknown or empty anchors.
 */
using MiteZo.Core.Models;

namespace MiteZo.Diagnose;

public sealed class AffiliateLinkProvider
{
    /// <summary>
    /// Keyed by anchor. An overrides dictionary is used as given, comparer included, so
    /// case-insensitive matching is only certain for the default catalog.
    /// </summary>
    private readonly Dictionary<string, AffiliateProduct> _catalog;

    public AffiliateLinkProvider(Dictionary<string, AffiliateProduct>? overrides = null)
    {
        _catalog = overrides ?? BuildDefaultCatalog();
    }

    public AffiliateProduct? Resolve(string? anchor)
    {
        // Null and empty anchors return null before the lookup, because TryGetValue throws on a
        // null key.
        if (string.IsNullOrEmpty(anchor)) return null;
        return _catalog.TryGetValue(anchor, out var product) ? product : null;
    }

    public IEnumerable<AffiliateProduct> All() => _catalog.Values;

    /// <summary>
    /// OrdinalIgnoreCase makes "Battery-Replace" resolve the same as "battery-replace". Each key
    /// equals the first constructor argument of its product.
    /// </summary>
    private static Dictionary<string, AffiliateProduct> BuildDefaultCatalog() => new(StringComparer.OrdinalIgnoreCase)
    {
        ["thermal-paste"] = new("thermal-paste", "Thermal Paste", "Cooling", "https://www.coupang.com/np/search?q=%EC%8D%A8%EB%A9%80%EA%B5%AC%EB%A6%AC%EC%8A%A4&tag=YOUR_AFFILIATE_TAG", "Coupang Partners"),
        ["cpu-cooler"] = new("cpu-cooler", "CPU Cooler", "Cooling", "https://www.coupang.com/np/search?q=CPU+%EC%BF%A8%EB%9F%AC&tag=YOUR_AFFILIATE_TAG", "Coupang Partners"),
        ["gpu-cooler"] = new("gpu-cooler", "Graphics Card Cooling", "Cooling", "https://www.coupang.com/np/search?q=GPU+%EC%BF%A8%EB%A7%81&tag=YOUR_AFFILIATE_TAG", "Coupang Partners"),
        ["nvme-heatsink"] = new("nvme-heatsink", "M.2 NVMe Heatsink", "Cooling", "https://www.coupang.com/np/search?q=NVMe+%EB%B0%A9%EC%97%B4%ED%8C%90&tag=YOUR_AFFILIATE_TAG", "Coupang Partners"),
        ["ssd-upgrade"] = new("ssd-upgrade", "High-Capacity SSD", "Storage", "https://prod.danawa.com/list/?cate=22241&tag=YOUR_AFFILIATE_TAG", "Danawa"),
        ["ssd-replace"] = new("ssd-replace", "Replacement SSD", "Storage", "https://prod.danawa.com/list/?cate=22241&tag=YOUR_AFFILIATE_TAG", "Danawa"),
        ["ram-upgrade"] = new("ram-upgrade", "RAM Memory (DDR4/DDR5)", "Memory", "https://prod.danawa.com/list/?cate=11317&tag=YOUR_AFFILIATE_TAG", "Danawa"),
        ["battery-replace"] = new("battery-replace", "Laptop Battery Replacement", "Battery", "https://www.coupang.com/np/search?q=%EB%85%B8%ED%8A%B8%EB%B6%81+%EB%B0%B0%ED%84%B0%EB%A6%AC&tag=YOUR_AFFILIATE_TAG", "Coupang Partners"),
        ["psu-upgrade"] = new("psu-upgrade", "Power Supply (PSU)", "Power", "https://prod.danawa.com/list/?cate=112777&tag=YOUR_AFFILIATE_TAG", "Danawa")
    };
}
