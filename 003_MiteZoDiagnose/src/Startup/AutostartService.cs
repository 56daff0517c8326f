using System.Runtime.Versioning;
using MiteZo.Core.Models;

namespace MiteZo.Diagnose.Startup;

[SupportedOSPlatform("windows")]
public sealed class AutostartService
{
    public IReadOnlyList<AutostartEntry> GetAll() => throw new NotImplementedException();
    public bool SetEnabled(AutostartEntry entry, bool enabled) => throw new NotImplementedException();
    public bool Delete(AutostartEntry entry) => throw new NotImplementedException();
}
