/*
 * Holds the fixed list of titles that GameCompatibilityChecker scores a machine against. Each
 * entry gives a name, a developer and a genre, then two positional specs: minimum first and
 * recommended second. CPU values are compared with CpuTierEstimator output and GPU values with the
 * 0–100 tiers from GpuTierEstimator. RAM, VRAM and storage are whole gigabytes, matched against
 * byte totals divided by 1024³. OsHint is carried along but the checker does not read it. Every
 * entry repeats its minimum storage in its recommended spec, and the checker never tests
 * recommended storage.
 */
using MiteZo.Core.Models;

namespace MiteZo.Diagnose.Games;

/// <summary>
/// A small but curated catalogue of well-known game system requirements.
/// Numbers are approximations of each game's public minimum/recommended specs.
/// Adding a title is straightforward — append to the list below.
/// </summary>
public static class GameDatabase
{
    /// <summary>
    /// Built once, when the class is first used; list order is the order of CheckAll's results.
    /// Take the first entry, with minimum 8000/30/12/6/70 and recommended 14000/55/16/8. A machine
    /// with CPU 16000, GPU 62, 16 GB RAM, 8 GB VRAM and a 465 GB disk passes every minimum and
    /// recommended axis. It rates Recommended, not Excellent, because 16000 is below 14000 × 1.3 =
    /// 18200. With 8 GB RAM and 4 GB VRAM instead, two minimums fail and the verdict drops to
    /// Below.
    /// </summary>
    public static IReadOnlyList<GameTitle> Titles { get; } = new[]
    {
        new GameTitle(
            "Cyberpunk 2077", "CD PROJEKT RED", "RPG",
            new GameRequirementSpec(CpuPassmarkScoreApprox: 8_000 , GpuTierApprox: 30, RamGb: 12, VramGb: 6, StorageGb: 70, OsHint: "Windows 10/11 64-bit"),
            new GameRequirementSpec(CpuPassmarkScoreApprox: 14_000, GpuTierApprox: 55, RamGb: 16, VramGb: 8, StorageGb: 70, OsHint: "Windows 10/11 64-bit")),
        new GameTitle(
            "Elden Ring", "FromSoftware", "Action RPG",
            new GameRequirementSpec(CpuPassmarkScoreApprox: 8_000 , GpuTierApprox: 35, RamGb: 12, VramGb: 4, StorageGb: 60, OsHint: "Windows 10"),
            new GameRequirementSpec(CpuPassmarkScoreApprox: 14_000, GpuTierApprox: 55, RamGb: 16, VramGb: 8, StorageGb: 60, OsHint: "Windows 10/11")),
        new GameTitle(
            "Black Myth: Wukong", "Game Science", "Action RPG",
            new GameRequirementSpec(CpuPassmarkScoreApprox: 11_000, GpuTierApprox: 35, RamGb: 16, VramGb: 6, StorageGb: 130, OsHint: "Windows 10/11"),
            new GameRequirementSpec(CpuPassmarkScoreApprox: 18_000, GpuTierApprox: 65, RamGb: 16, VramGb: 12, StorageGb: 130, OsHint: "Windows 10/11")),
        new GameTitle(
            "Helldivers 2", "Arrowhead", "Co-op Shooter",
            new GameRequirementSpec(CpuPassmarkScoreApprox: 9_000 , GpuTierApprox: 35, RamGb: 8, VramGb: 4, StorageGb: 100, OsHint: "Windows 10/11"),
            new GameRequirementSpec(CpuPassmarkScoreApprox: 15_000, GpuTierApprox: 55, RamGb: 16, VramGb: 8, StorageGb: 100, OsHint: "Windows 10/11")),
        new GameTitle(
            "Baldur's Gate 3", "Larian Studios", "RPG",
            new GameRequirementSpec(CpuPassmarkScoreApprox: 8_000 , GpuTierApprox: 30, RamGb: 8, VramGb: 4, StorageGb: 150, OsHint: "Windows 10"),
            new GameRequirementSpec(CpuPassmarkScoreApprox: 14_000, GpuTierApprox: 55, RamGb: 16, VramGb: 8, StorageGb: 150, OsHint: "Windows 10/11")),
        new GameTitle(
            "Counter-Strike 2", "Valve", "FPS",
            new GameRequirementSpec(CpuPassmarkScoreApprox: 5_000 , GpuTierApprox: 18, RamGb: 8, VramGb: 2, StorageGb: 85, OsHint: "Windows 10/11"),
            new GameRequirementSpec(CpuPassmarkScoreApprox: 11_000, GpuTierApprox: 35, RamGb: 16, VramGb: 4, StorageGb: 85, OsHint: "Windows 10/11")),
        new GameTitle(
            "Valorant", "Riot Games", "FPS",
            new GameRequirementSpec(CpuPassmarkScoreApprox: 2_500 , GpuTierApprox: 10, RamGb: 4, VramGb: 1, StorageGb: 30, OsHint: "Windows 10/11 (Secure Boot + TPM 2.0)"),
            new GameRequirementSpec(CpuPassmarkScoreApprox: 7_000 , GpuTierApprox: 30, RamGb: 8, VramGb: 2, StorageGb: 30, OsHint: "Windows 10/11 (Secure Boot + TPM 2.0)")),
        new GameTitle(
            "League of Legends", "Riot Games", "MOBA",
            new GameRequirementSpec(CpuPassmarkScoreApprox: 2_500 , GpuTierApprox: 10, RamGb: 4, VramGb: 1, StorageGb: 16, OsHint: "Windows 10/11"),
            new GameRequirementSpec(CpuPassmarkScoreApprox: 7_000 , GpuTierApprox: 25, RamGb: 8, VramGb: 2, StorageGb: 16, OsHint: "Windows 10/11")),
        new GameTitle(
            "Lost Ark", "Smilegate RPG", "MMORPG",
            new GameRequirementSpec(CpuPassmarkScoreApprox: 5_000 , GpuTierApprox: 18, RamGb: 8, VramGb: 2, StorageGb: 70, OsHint: "Windows 10"),
            new GameRequirementSpec(CpuPassmarkScoreApprox: 11_000, GpuTierApprox: 35, RamGb: 16, VramGb: 4, StorageGb: 70, OsHint: "Windows 10")),
        new GameTitle(
            "MapleStory", "Nexon", "MMORPG",
            new GameRequirementSpec(CpuPassmarkScoreApprox: 2_500 , GpuTierApprox: 10, RamGb: 4, VramGb: 1, StorageGb: 20, OsHint: "Windows 10/11"),
            new GameRequirementSpec(CpuPassmarkScoreApprox: 6_000 , GpuTierApprox: 20, RamGb: 8, VramGb: 2, StorageGb: 20, OsHint: "Windows 10/11")),
        new GameTitle(
            "FIFA 24", "EA Sports", "Sports",
            new GameRequirementSpec(CpuPassmarkScoreApprox: 7_000 , GpuTierApprox: 25, RamGb: 8, VramGb: 2, StorageGb: 100, OsHint: "Windows 10"),
            new GameRequirementSpec(CpuPassmarkScoreApprox: 12_000, GpuTierApprox: 45, RamGb: 16, VramGb: 4, StorageGb: 100, OsHint: "Windows 10")),
        new GameTitle(
            "Minecraft (Java)", "Mojang", "Sandbox",
            new GameRequirementSpec(CpuPassmarkScoreApprox: 3_500 , GpuTierApprox: 15, RamGb: 4, VramGb: 1, StorageGb: 4, OsHint: "Windows 10/11"),
            new GameRequirementSpec(CpuPassmarkScoreApprox: 9_000 , GpuTierApprox: 35, RamGb: 8, VramGb: 4, StorageGb: 4, OsHint: "Windows 10/11")),
    };
}
