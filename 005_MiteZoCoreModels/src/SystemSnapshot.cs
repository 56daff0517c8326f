/*
 * A point-in-time view of the machine: OS, BIOS and board records plus lists of CPUs, memory,
 * GPUs, storage, adapters, displays and sensors.
 */
namespace MiteZo.Core.Models;

public sealed class SystemSnapshot
{
    public DateTime CapturedAtUtc { get; init; } = DateTime.UtcNow;
    public OsInfo Os { get; init; } = new();
    public BiosInfo Bios { get; init; } = new();
    public MotherboardInfo Motherboard { get; init; } = new();
    public List<CpuInfo> Cpus { get; init; } = [];
    public List<MemoryModuleInfo> MemoryModules { get; init; } = [];
    public List<GpuInfo> Gpus { get; init; } = [];
    public List<StorageInfo> Storage { get; init; } = [];
    public List<NetworkAdapterInfo> Network { get; init; } = [];
    public List<DisplayInfo> Displays { get; init; } = [];
    /// <summary>
    /// The only member without a default, so it is null when unset.
    /// </summary>
    public BatteryInfo? Battery { get; init; }
    public List<SensorReading> LatestSensors { get; init; } = [];
}
