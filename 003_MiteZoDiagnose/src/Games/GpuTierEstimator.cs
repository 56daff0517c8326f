namespace MiteZo.Diagnose.Games;

/// <summary>
/// Maps a GPU model name to an approximate 0–100 performance tier.
/// </summary>
public static class GpuTierEstimator
{
    /// <summary>
    /// Best-effort match against the first entry in <see cref="Table"/> that the GPU name contains.
    /// Returns (Score, Matched). When nothing matches we apply a conservative default.
    /// </summary>
    public static (int Score, bool Matched) Estimate(string gpuName)
    {
        // An empty or blank name (including the no-GPU case) scores 30, below the 35 used for an
        // unrecognised name.
        if (string.IsNullOrWhiteSpace(gpuName)) return (30, false);

        // First substring match wins, so a longer name must precede any shorter key it contains:
        // "RTX 4070 Ti SUPER" before "RTX 4070 Ti" before "RTX 4070", and "UHD Graphics" before
        // "HD Graphics". Appending a key after one it contains makes it unreachable.
        foreach (var (key, score) in Table)
            if (gpuName.Contains(key, StringComparison.OrdinalIgnoreCase))
                return (score, true);

        // Unknown discrete names fall here; 35 meets several minimum GPU tiers in GameDatabase.
        return (35, false);
    }

    /// <summary>
    /// Scores run 0–100; GameCompatibilityChecker caps its Excellent GPU threshold at 100 to match.
    /// </summary>
    private static readonly (string Key, int Score)[] Table = new[]
    {
        // RTX 40 / Ada
        ("RTX 4090",          100), ("RTX 4080 SUPER", 92), ("RTX 4080", 90),
        ("RTX 4070 Ti SUPER", 84), ("RTX 4070 Ti",      82),
        ("RTX 4070 SUPER",    78), ("RTX 4070",        75),
        ("RTX 4060 Ti",       68), ("RTX 4060",        62),
        // RTX 30 / Ampere
        ("RTX 3090 Ti",       90), ("RTX 3090",        88), ("RTX 3080 Ti", 86), ("RTX 3080",   82),
        ("RTX 3070 Ti",       75), ("RTX 3070",        72), ("RTX 3060 Ti", 65), ("RTX 3060",   58),
        ("RTX 3050",          45),
        // RTX 20 / Turing
        ("RTX 2080 Ti",       72), ("RTX 2080",        65), ("RTX 2070", 58),  ("RTX 2060", 50),
        ("GTX 1660 Ti",       45), ("GTX 1660",        40), ("GTX 1650", 32),
        // GTX 10 / Pascal (still common)
        ("GTX 1080 Ti",       55), ("GTX 1080",        50), ("GTX 1070", 45),  ("GTX 1060", 35),
        // RX 90 / RDNA 4
        ("RX 9070 XT",        88), ("RX 9070",         84), ("RX 9060",  65),
        // RX 70 / RDNA 3
        ("RX 7900 XTX",       95), ("RX 7900 XT",      88), ("RX 7800 XT", 80), ("RX 7700 XT", 72), ("RX 7600", 60),
        // RX 60 / RDNA 2
        ("RX 6950 XT",        88), ("RX 6900 XT",      85), ("RX 6800 XT", 80), ("RX 6800", 75),
        ("RX 6700 XT",        65), ("RX 6600 XT",      55), ("RX 6600", 50), ("RX 6500 XT", 35),
        // RX 5 / RDNA 1
        ("RX 5700 XT",        55), ("RX 5700",         50), ("RX 5600 XT", 42),
        // Arc / Intel
        ("Arc B580",          60), ("Arc A770",        55), ("Arc A750", 50), ("Arc A580", 42), ("Arc A380", 25),
        // Integrated
        ("Radeon Graphics",   15), ("Iris Xe",         18), ("UHD Graphics", 8), ("HD Graphics", 5),
    };
}
