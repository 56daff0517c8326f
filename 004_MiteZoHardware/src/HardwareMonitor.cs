using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;

namespace MiteZo.Hardware;

public sealed class HardwareMonitor : IHardwareMonitor, IDisposable
{
    public void Start() => throw new NotImplementedException();
    public IReadOnlyList<SensorReading> Read() => throw new NotImplementedException();
    public void Dispose() { }
}
