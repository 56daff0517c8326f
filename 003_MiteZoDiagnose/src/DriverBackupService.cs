using System.Runtime.Versioning;

namespace MiteZo.Diagnose;

[SupportedOSPlatform("windows")]
public sealed class DriverBackupService
{
    public Task<Result> BackupAsync(string folder, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<Result> RestoreAsync(string folder, CancellationToken ct = default) => throw new NotImplementedException();

    public sealed record Result(bool Success, string Output, TimeSpan Duration);
}
