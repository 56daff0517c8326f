/*
 * Wraps one LibreHardwareMonitor Computer, which is opened lazily and closed on Dispose. It
 * flattens every sensor of every hardware item and its sub-hardware into SensorReading values. All
 * access goes through one lock, so a read never overlaps an open or a close.
 */
using System.Runtime.Versioning;
using LibreHardwareMonitor.Hardware;
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;

namespace MiteZo.Hardware;

[SupportedOSPlatform("windows")]
public sealed class HardwareMonitor : IHardwareMonitor, IDisposable
{
    private readonly Computer _computer = new()
    {
        IsCpuEnabled = true,
        IsGpuEnabled = true,
        IsMemoryEnabled = true,
        IsMotherboardEnabled = true,
        IsControllerEnabled = true,
        IsStorageEnabled = true,
    };
    private readonly object _gate = new();
    private bool _opened;

    public void Start()
    {
        lock (_gate)
        {
            if (_opened) return;
            _computer.Open();
            _opened = true;
        }
    }

    public IReadOnlyList<SensorReading> Read()
    {
        lock (_gate)
        {
            // A C# lock is reentrant, so calling Start under the same lock is allowed. It opens
            // the Computer on the first read, and again on a read after Dispose.
            Start();
            // All readings of one pass share this timestamp.
            var now = DateTime.UtcNow;
            var readings = new List<SensorReading>();
            foreach (var hw in _computer.Hardware)
                Collect(hw, now, readings);
            return readings;
        }
    }

    // The parent is updated before its sub-hardware, whose sensors may depend on it.
    private static void Collect(IHardware hw, DateTime now, List<SensorReading> readings)
    {
        hw.Update();
        var kind = MapHardware(hw.HardwareType);
        foreach (var s in hw.Sensors)
        {
            // Mapping goes by enum name: a SensorType whose name has no SensorKind member becomes
            // Unknown.
            var sensorKind = Enum.TryParse<SensorKind>(s.SensorType.ToString(), out var k) ? k : SensorKind.Unknown;
            readings.Add(new SensorReading(s.Identifier, s.Name, hw.Name, kind, sensorKind,
                s.Value, s.Min, s.Max, now));
        }
        foreach (var sub in hw.SubHardware)
            Collect(sub, now, readings);
    }

    /// <summary>
    /// Motherboard and SuperIO both map to GenericMotherboard; any other unlisted hardware type
    /// becomes Unknown.
    /// </summary>
    private static HardwareKind MapHardware(HardwareType type) => type switch
    {
        HardwareType.Cpu => HardwareKind.Cpu,
        HardwareType.GpuNvidia => HardwareKind.GpuNvidia,
        HardwareType.GpuAmd => HardwareKind.GpuAmd,
        HardwareType.GpuIntel => HardwareKind.GpuIntel,
        HardwareType.Storage => HardwareKind.Storage,
        HardwareType.Motherboard or HardwareType.SuperIO => HardwareKind.GenericMotherboard,
        HardwareType.EmbeddedController => HardwareKind.Embedded,
        _ => HardwareKind.Unknown,
    };

    public void Dispose()
    {
        lock (_gate)
        {
            // After the first call, further Dispose calls do nothing.
            if (!_opened) return;
            _opened = false;
            _computer.Close();
        }
    }
}
