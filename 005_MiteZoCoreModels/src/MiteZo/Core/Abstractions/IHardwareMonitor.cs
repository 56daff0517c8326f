using MiteZo.Core.Models;

namespace MiteZo.Core.Abstractions;

public interface IHardwareMonitor
{
    void Start();
    IReadOnlyList<SensorReading> Read();
}
