namespace MiteZo.Core.Models;

/// <summary>
/// Compact, hardware-side game requirements.
/// </summary>
public sealed record GameRequirementSpec(
    int CpuPassmarkScoreApprox,
    int GpuTierApprox,
    int RamGb,
    int VramGb,
    int StorageGb,
    string OsHint);
