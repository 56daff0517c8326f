using MiteZo.Core.Models;

namespace MiteZo.Diagnose.Games;

public static class CpuTierEstimator
{
    public static int Estimate(IReadOnlyList<CpuInfo> cpus) => throw new NotImplementedException();
}
