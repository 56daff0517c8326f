// Stand-in for LibreHardwareMonitorLib, which reads sensors through a kernel driver and is not
// served by the package registry. It finds no hardware by itself: a run or a test plugs devices
// into Computer.AttachedHardware, and Open() exposes those of the enabled kinds.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Motherboard, SuperIO, Cpu, Memory, GpuNvidia, GpuAmd, GpuIntel, Storage, EmbeddedController }

public enum SensorType
{
    Voltage, Current, Power, Clock, Temperature, Load, Frequency, Fan, Flow, Control, Level, Factor,
    Data, SmallData, Throughput, TimeSpan, Energy, Noise, Conductivity, Humidity,
}

public interface IVisitor
{
    void VisitComputer(IComputer computer);
    void VisitHardware(IHardware hardware);
    void VisitSensor(ISensor sensor);
    void VisitParameter(IParameter parameter);
}

public interface IComputer
{
    void Traverse(IVisitor visitor);
}

public interface IParameter
{
}

public interface ISensor
{
    string Identifier { get; }
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
    float? Min { get; }
    float? Max { get; }
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    IHardware[] SubHardware { get; }
    ISensor[] Sensors { get; }
    void Update();
    void Accept(IVisitor visitor);
}

/// <summary>A plugged-in sensor: set <see cref="Value"/>; Update on its hardware tracks min and max.</summary>
public sealed class StandInSensor(string identifier, string name, SensorType sensorType) : ISensor
{
    public string Identifier { get; } = identifier;
    public string Name { get; } = name;
    public SensorType SensorType { get; } = sensorType;
    public float? Value { get; set; }
    public float? Min { get; private set; }
    public float? Max { get; private set; }

    internal void Track()
    {
        if (Value is not { } v) return;
        Min = Min is { } mn ? Math.Min(mn, v) : v;
        Max = Max is { } mx ? Math.Max(mx, v) : v;
    }
}

/// <summary>A plugged-in device with its sensors and sub-devices.</summary>
public sealed class StandInHardware(string name, HardwareType hardwareType) : IHardware
{
    public string Name { get; } = name;
    public HardwareType HardwareType { get; } = hardwareType;
    public List<StandInSensor> SensorList { get; } = [];
    public List<StandInHardware> SubHardwareList { get; } = [];
    public IHardware[] SubHardware => [.. SubHardwareList];
    public ISensor[] Sensors => [.. SensorList];

    public void Update()
    {
        foreach (var s in SensorList) s.Track();
    }

    public void Accept(IVisitor visitor) => visitor.VisitHardware(this);
}
