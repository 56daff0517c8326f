using MiteZo.Core.Models;

namespace MiteZo.Diagnose.Games;

/// <summary>
/// Maps the first CPU to an approximate PassMark-style multi-thread score, the scale GameDatabase's
/// CPU numbers use. Games run on one processor, so further sockets are not added.
/// </summary>
public static class CpuTierEstimator
{
    /// <summary>No CPU, or one without cores or clock, scores below every minimum in GameDatabase.</summary>
    private const int LowDefault = 2_000;

    /// <summary>Score per core-GHz for unknown names, fitted to mid-range desktop parts of the table.</summary>
    private const double ScorePerCoreGhz = 650;

    public static int Estimate(IReadOnlyList<CpuInfo> cpus)
    {
        var cpu = cpus.FirstOrDefault();
        if (cpu is null) return LowDefault;

        // First substring match wins. Keys are a family and generation prefix ("i7-12" covers
        // i7-12700K and i7-1260P alike), so mobile parts get the desktop figure of their generation.
        foreach (var (key, score) in Table)
            if (cpu.Name.Contains(key, StringComparison.OrdinalIgnoreCase))
                return score;

        // Example: 6 cores at 3000 MHz gives 6 × 3.0 × 650 = 11,700.
        if (cpu.NumberOfCores == 0 || cpu.MaxClockSpeedMhz == 0) return LowDefault;
        return Math.Max(LowDefault, (int)(cpu.NumberOfCores * cpu.MaxClockSpeedMhz / 1000.0 * ScorePerCoreGhz));
    }

    private static readonly (string Key, int Score)[] Table =
    [
        // Intel Core Ultra (Series 2, then Series 1)
        ("Ultra 9 2", 50_000), ("Ultra 7 2", 38_000), ("Ultra 5 2", 30_000),
        ("Ultra 9 1", 30_000), ("Ultra 7 1", 25_000), ("Ultra 5 1", 20_000),
        // Intel Core, 14th back to 6th generation
        ("i9-14", 58_000), ("i7-14", 50_000), ("i5-14", 35_000), ("i3-14", 15_000),
        ("i9-13", 55_000), ("i7-13", 42_000), ("i5-13", 30_000), ("i3-13", 14_500),
        ("i9-12", 40_000), ("i7-12", 31_000), ("i5-12", 20_000), ("i3-12", 13_500),
        ("i9-11", 24_000), ("i7-11", 21_000), ("i5-11", 17_000), ("i3-11",  6_000),
        ("i9-10", 23_000), ("i7-10", 17_000), ("i5-10", 12_000), ("i3-10",  8_500),
        ("i9-9",  18_500), ("i7-9",  14_000), ("i5-9",   9_500), ("i3-9",   6_500),
        ("i7-8",  12_500), ("i5-8",   9_000), ("i3-8",   6_000),
        ("i7-7",   9_000), ("i5-7",   6_000), ("i3-7",   4_000),
        ("i7-6",   8_000), ("i5-6",   5_500), ("i3-6",   3_800),
        // AMD Ryzen 9000 back to 1000 series
        ("Ryzen 9 9", 60_000), ("Ryzen 7 9", 37_000), ("Ryzen 5 9", 30_000),
        ("Ryzen 7 8", 30_000), ("Ryzen 5 8", 24_000),
        ("Ryzen 9 7", 55_000), ("Ryzen 7 7", 34_000), ("Ryzen 5 7", 26_000),
        ("Ryzen 9 5", 42_000), ("Ryzen 7 5", 26_000), ("Ryzen 5 5", 20_000), ("Ryzen 3 5", 11_000),
        ("Ryzen 7 4", 18_000), ("Ryzen 5 4", 14_000), ("Ryzen 3 4",  8_000),
        ("Ryzen 9 3", 35_000), ("Ryzen 7 3", 22_000), ("Ryzen 5 3", 17_000), ("Ryzen 3 3",  7_500),
        ("Ryzen 7 2", 16_500), ("Ryzen 5 2", 13_000), ("Ryzen 3 2",  6_800),
        ("Ryzen 7 1", 14_500), ("Ryzen 5 1", 12_000), ("Ryzen 3 1",  6_500),
    ];
}
