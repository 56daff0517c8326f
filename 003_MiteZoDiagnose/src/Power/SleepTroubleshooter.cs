using System.Runtime.Versioning;
using MiteZo.Core.Models;

namespace MiteZo.Diagnose.Power;

[SupportedOSPlatform("windows")]
public sealed class SleepTroubleshooter
{
    public Task<SleepReport> CollectAsync(bool includeSleepStudy, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<FixResult> ApplyFixAsync(SleepFix fix, CancellationToken ct = default) => throw new NotImplementedException();

    public sealed record FixResult(bool Success, string Message);
}
