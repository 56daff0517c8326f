using System.Security.Cryptography;
using System.Text;
using MiteZo.Core.Models;

namespace MiteZo.Hardware;

public sealed record HwidResult(string FullHashHex, string ShortFingerprint);

public static class HwidService
{
    /// <summary>
    /// SHA-256 over the snapshot's stable hardware identifiers only (board, BIOS maker, CPUs,
    /// memory and disk serials); lists are sorted so enumeration order does not change the id.
    /// </summary>
    public static HwidResult Compute(SystemSnapshot snapshot)
    {
        var lines = new List<string>
        {
            $"board={snapshot.Motherboard.Manufacturer.Trim()}|{snapshot.Motherboard.Product.Trim()}|{snapshot.Motherboard.SerialNumber.Trim()}",
            $"bios={snapshot.Bios.Manufacturer.Trim()}",
        };
        lines.AddRange(Sorted("cpu", snapshot.Cpus.Select(c => $"{c.Name.Trim()}|{c.ProcessorId.Trim()}")));
        lines.AddRange(Sorted("ram", snapshot.MemoryModules.Select(m => m.SerialNumber.Trim())));
        lines.AddRange(Sorted("disk", snapshot.Storage.Select(d => d.SerialNumber.Trim())));

        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", lines))));
        var shortFp = hash[..12].ToUpperInvariant();
        return new HwidResult(hash, $"{shortFp[..4]}-{shortFp[4..8]}-{shortFp[8..12]}");
    }

    private static IEnumerable<string> Sorted(string key, IEnumerable<string> values)
        => values.Order(StringComparer.Ordinal).Select(v => $"{key}={v}");
}
