using MiteZo.Core.Models;

namespace MiteZo.Hardware;

public sealed record HwidResult(string FullHashHex, string ShortFingerprint);

public static class HwidService
{
    public static HwidResult Compute(SystemSnapshot snapshot) => throw new NotImplementedException();
}
