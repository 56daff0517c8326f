using MiteZo.Core.Models;

namespace MiteZo.Core.Abstractions;

public interface ISystemInfoProvider
{
    Task<SystemSnapshot> CaptureAsync(CancellationToken ct = default);
}
