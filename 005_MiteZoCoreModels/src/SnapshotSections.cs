namespace MiteZo.Core.Models;

public sealed class OsInfo
{
    public string Caption { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string BuildNumber { get; init; } = string.Empty;
    public string Architecture { get; init; } = string.Empty;
    /// <summary>Raw WMI datetime text (yyyyMMddHHmmss.ffffff±UUU).</summary>
    public string InstallDateUtc { get; init; } = string.Empty;
    public string ComputerName { get; init; } = string.Empty;
    public string UserName { get; init; } = string.Empty;
    public bool IsActivated { get; init; }
}

public sealed class BiosInfo
{
    public string Manufacturer { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    /// <summary>Raw WMI datetime text; the first eight characters are yyyyMMdd.</summary>
    public string ReleaseDate { get; init; } = string.Empty;
    public string SmbiosVersion { get; init; } = string.Empty;
    public bool UefiSupported { get; init; }
    public bool SecureBootEnabled { get; init; }
    public bool TpmPresent { get; init; }
}

public sealed class MotherboardInfo
{
    public string Manufacturer { get; init; } = string.Empty;
    public string Product { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string SerialNumber { get; init; } = string.Empty;
}

public sealed class CpuInfo
{
    public string Name { get; init; } = string.Empty;
    public string Manufacturer { get; init; } = string.Empty;
    public string Socket { get; init; } = string.Empty;
    public string Architecture { get; init; } = string.Empty;
    public uint NumberOfCores { get; init; }
    public uint NumberOfLogicalProcessors { get; init; }
    public uint MaxClockSpeedMhz { get; init; }
    public uint L2CacheSizeKb { get; init; }
    public uint L3CacheSizeKb { get; init; }
    public string Family { get; init; } = string.Empty;
    public string Stepping { get; init; } = string.Empty;
    public string ProcessorId { get; init; } = string.Empty;
}

public sealed class MemoryModuleInfo
{
    public string BankLabel { get; init; } = string.Empty;
    public string DeviceLocator { get; init; } = string.Empty;
    public string Manufacturer { get; init; } = string.Empty;
    public string PartNumber { get; init; } = string.Empty;
    public string SerialNumber { get; init; } = string.Empty;
    public ulong CapacityBytes { get; init; }
    /// <summary>Rated speed of the module.</summary>
    public uint SpeedMTs { get; init; }
    /// <summary>Speed the module actually runs at.</summary>
    public uint ConfiguredSpeedMTs { get; init; }
    public string FormFactor { get; init; } = string.Empty;
    public string MemoryType { get; init; } = string.Empty;
}

public sealed class GpuInfo
{
    public string Name { get; init; } = string.Empty;
    public string Manufacturer { get; init; } = string.Empty;
    public string DriverVersion { get; init; } = string.Empty;
    /// <summary>Raw WMI datetime text; the first eight characters are yyyyMMdd.</summary>
    public string DriverDate { get; init; } = string.Empty;
    public ulong AdapterRamBytes { get; init; }
    public string VideoProcessor { get; init; } = string.Empty;
    public string CurrentResolution { get; init; } = string.Empty;
    public uint CurrentRefreshRateHz { get; init; }
    public string PnpDeviceId { get; init; } = string.Empty;
}

public sealed class SmartHealth
{
    public int? HealthPercent { get; init; }
    public float? TemperatureC { get; init; }
    public uint? PowerOnHours { get; init; }
    public uint? PowerCycleCount { get; init; }
    public ulong? DataReadBytes { get; init; }
    public ulong? DataWrittenBytes { get; init; }
    public uint? ReallocatedSectors { get; init; }
    public uint? PendingSectors { get; init; }
    public uint? UncorrectableErrors { get; init; }
    public bool PredictFailure { get; init; }
    public DiskHealthStatus Status { get; init; }
}

public sealed class LogicalDriveInfo
{
    public string DriveLetter { get; init; } = string.Empty;
    public string FileSystem { get; init; } = string.Empty;
    public string VolumeLabel { get; init; } = string.Empty;
    public ulong SizeBytes { get; init; }
    public ulong FreeBytes { get; init; }
}

public sealed class StorageInfo
{
    public string Model { get; init; } = string.Empty;
    public string SerialNumber { get; init; } = string.Empty;
    public string Firmware { get; init; } = string.Empty;
    public string InterfaceType { get; init; } = string.Empty;
    public string MediaType { get; init; } = string.Empty;
    public ulong SizeBytes { get; init; }
    public uint Partitions { get; init; }
    public string Status { get; init; } = string.Empty;
    public string DevicePath { get; init; } = string.Empty;
    public string DriverService { get; init; } = string.Empty;
    public string DriverName { get; init; } = string.Empty;
    /// <summary>null = unknown.</summary>
    public bool? HasDramCache { get; init; }
    public ulong DramCacheSizeBytes { get; init; }
    public List<LogicalDriveInfo> LogicalDrives { get; init; } = [];
    public SmartHealth? Smart { get; init; }
}

public sealed class NetworkAdapterInfo
{
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string MacAddress { get; init; } = string.Empty;
    public string AdapterType { get; init; } = string.Empty;
    public ulong SpeedBps { get; init; }
    public bool Enabled { get; init; }
    public List<string> IpAddresses { get; init; } = [];
}

public sealed class DisplayInfo
{
    public string Name { get; init; } = string.Empty;
    public uint WidthPx { get; init; }
    public uint HeightPx { get; init; }
    public uint RefreshRateHz { get; init; }
    public uint BitsPerPixel { get; init; }
    public bool Primary { get; init; }
}

public sealed class BatteryInfo
{
    public string Name { get; init; } = string.Empty;
    public string Chemistry { get; init; } = string.Empty;
    public uint DesignCapacityMwh { get; init; }
    public uint FullChargeCapacityMwh { get; init; }
    public int EstimatedChargeRemainingPercent { get; init; }
    public string Status { get; init; } = string.Empty;

    /// <summary>Capacity lost against design, in percent; 0 without a design capacity or when full charge exceeds it.</summary>
    public double WearLevelPercent => DesignCapacityMwh == 0
        ? 0
        : Math.Max(0, 100.0 * ((double)DesignCapacityMwh - FullChargeCapacityMwh) / DesignCapacityMwh);
}
