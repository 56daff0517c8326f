// Stand-in for LibreHardwareMonitorLib's Computer: see Hardware.cs.
namespace LibreHardwareMonitor.Hardware;

public sealed class Computer : IComputer
{
    /// <summary>Devices attached to this machine; empty until a run or a test plugs some in.</summary>
    public static List<IHardware> AttachedHardware { get; } = [];

    private readonly List<IHardware> _open = [];

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }

    public IList<IHardware> Hardware => _open;

    public void Open()
    {
        _open.Clear();
        lock (AttachedHardware)
            _open.AddRange(AttachedHardware.Where(h => Enabled(h.HardwareType)));
    }

    public void Close() => _open.Clear();

    public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

    public void Traverse(IVisitor visitor)
    {
        foreach (var h in _open) h.Accept(visitor);
    }

    private bool Enabled(HardwareType type) => type switch
    {
        HardwareType.Cpu => IsCpuEnabled,
        HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => IsGpuEnabled,
        HardwareType.Memory => IsMemoryEnabled,
        HardwareType.Motherboard or HardwareType.SuperIO => IsMotherboardEnabled,
        HardwareType.EmbeddedController => IsControllerEnabled,
        HardwareType.Storage => IsStorageEnabled,
        _ => false,
    };
}
