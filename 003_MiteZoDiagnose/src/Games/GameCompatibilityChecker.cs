/*
 * Rates how well the machine described by a snapshot can run each catalogued title. CheckAll walks
 * the catalogue in order and calls CheckOne once per title, so the user's CPU score, GPU tier,
 * RAM, VRAM and disk totals are recomputed for every title. CheckOne reduces the snapshot to those
 * five integers. Compare turns them into a verdict and appends localized reasons to a shared list.
 * The verdict then selects a localized summary format, which is filled with the title name.
 */
using MiteZo.Core.Models;
using MiteZo.Core.Util;

namespace MiteZo.Diagnose.Games;

/// <summary>
/// Compares a <see cref="SystemSnapshot"/> against every <see cref="GameDatabase"/> title and emits a
/// per-game verdict + the reason list.
/// </summary>
/// <remarks>
/// <para>
/// The CPU/GPU tier numbers used here are intentionally approximate (PassMark-style + a hand-curated
/// GPU table). An Excellent verdict requires headroom over the recommended specs on both the CPU and
/// GPU axes.
/// </para>
/// </remarks>
public sealed class GameCompatibilityChecker
{
    public IReadOnlyList<GameCompatibilityResult> CheckAll(SystemSnapshot s)
    {
        var results = new List<GameCompatibilityResult>(GameDatabase.Titles.Count);
        foreach (var title in GameDatabase.Titles)
            results.Add(CheckOne(s, title));
        return results;
    }

    public GameCompatibilityResult CheckOne(SystemSnapshot s, GameTitle title)
    {
        var userCpu = CpuTierEstimator.Estimate(s.Cpus);
        // Only the first GPU is scored, and only by its name. With no GPU the name is empty and
        // the estimator returns 30; a name that matches no table entry gets 35.
        var userGpu = GpuTierEstimator.Estimate(s.Gpus.FirstOrDefault()?.Name ?? string.Empty).Score;
        // Module sizes are summed as doubles and rounded to whole GiB. For example, two 8 GiB
        // modules give 17179869184 / 1073741824 = 16.
        var userRamGb = (int)Math.Round(s.MemoryModules.Sum(m => (double)m.CapacityBytes) / (1024.0 * 1024 * 1024));
        var userVramGb = s.Gpus.FirstOrDefault() is { AdapterRamBytes: var ram } g ? (int)Math.Round(ram / (1024.0 * 1024 * 1024)) : 0;
        // Disk sizes are summed and then truncated rather than rounded, so 500107862016 bytes is
        // 465.76 GiB and becomes 465.
        var userStorageGb = (int)(s.Storage.Sum(d => (long)d.SizeBytes) / (1024L * 1024 * 1024));

        var reasons = new List<string>();
        var verdict = Compare(title, userCpu, userGpu, userRamGb, userVramGb, userStorageGb, reasons);

        var summary = verdict switch
        {
            CompatibilityVerdict.Excellent    => string.Format(Strings.T("games.verdict.excellent"), title.Name),
            CompatibilityVerdict.Recommended  => string.Format(Strings.T("games.verdict.recommended"), title.Name),
            CompatibilityVerdict.Minimum      => string.Format(Strings.T("games.verdict.minimum"), title.Name),
            CompatibilityVerdict.Below        => string.Format(Strings.T("games.verdict.below"), title.Name),
            _                                 => string.Format(Strings.T("games.verdict.not_met"), title.Name),
        };

        return new GameCompatibilityResult(title, verdict, reasons.ToArray(), summary);
    }

    /// <summary>
    /// Each minimum axis that fails adds one reason holding the user's value and the required
    /// value. Below and MinimumNotMet verdicts therefore come with reasons, while the passing
    /// verdicts leave the list empty.
    /// </summary>
    private static CompatibilityVerdict Compare(GameTitle t, int cpu, int gpu, int ram, int vram, int storage, List<string> reasons)
    {
        bool cpuOk     = cpu     >= t.Minimum.CpuPassmarkScoreApprox;
        bool gpuOk     = gpu     >= t.Minimum.GpuTierApprox;
        bool ramOk     = ram     >= t.Minimum.RamGb;
        bool vramOk    = vram    >= t.Minimum.VramGb;
        bool storageOk = storage >= t.Minimum.StorageGb;

        if (!cpuOk)     reasons.Add(string.Format(Strings.T("games.reason.cpu"), cpu, t.Minimum.CpuPassmarkScoreApprox));
        if (!gpuOk)     reasons.Add(string.Format(Strings.T("games.reason.gpu"), gpu, t.Minimum.GpuTierApprox));
        if (!ramOk)     reasons.Add(string.Format(Strings.T("games.reason.ram"), ram, t.Minimum.RamGb));
        if (!vramOk)    reasons.Add(string.Format(Strings.T("games.reason.vram"), vram, t.Minimum.VramGb));
        if (!storageOk) reasons.Add(string.Format(Strings.T("games.reason.storage"), storage, t.Minimum.StorageGb));

        if (!(cpuOk && gpuOk && ramOk && vramOk && storageOk))
        {
            // Fewer than 3 misses → Below; 3+ misses → MinimumNotMet.
            int missed = (cpuOk ? 0 : 1) + (gpuOk ? 0 : 1) + (ramOk ? 0 : 1) + (vramOk ? 0 : 1) + (storageOk ? 0 : 1);
            return missed >= 3 ? CompatibilityVerdict.MinimumNotMet : CompatibilityVerdict.Below;
        }

        // Storage has no recommended check. Only CPU, GPU, RAM and VRAM decide between Minimum and
        // Recommended.
        bool cpuR     = cpu     >= t.Recommended.CpuPassmarkScoreApprox;
        bool gpuR     = gpu     >= t.Recommended.GpuTierApprox;
        bool ramR     = ram     >= t.Recommended.RamGb;
        bool vramR    = vram    >= t.Recommended.VramGb;

        if (cpuR && gpuR && ramR && vramR)
        {
            // 30% CPU headroom and +15 GPU tiers past the recommended spec → Excellent.
            bool exceedsCpu = cpu >= t.Recommended.CpuPassmarkScoreApprox * 1.30;
            // The GPU target is capped at 100, the top of the tier scale. A recommended tier of 55
            // needs 70, while 90 needs 100 rather than 105. For the CPU, a recommended score of
            // 14000 needs 18200.
            bool exceedsGpu = gpu >= Math.Min(100, t.Recommended.GpuTierApprox + 15);
            return exceedsCpu && exceedsGpu ? CompatibilityVerdict.Excellent : CompatibilityVerdict.Recommended;
        }

        return CompatibilityVerdict.Minimum;
    }
}
