namespace MiteZo.Core.Models;

/// <summary>Declared in rising order; DiagnosticReport.Overall takes the highest.</summary>
public enum DiagnosticSeverity { Ok, Info, Unknown, Warning, Error, Critical }

public enum DiagnosticCategory
{
    Thermal, Battery, Storage, Memory, Driver, PnpDevice, Gpu, PowerEvent, System, Bsod, EventLog, Bios, Security,
}

/// <summary>Declared in rising order; prescriptions are sorted descending.</summary>
public enum PrescriptionUrgency { Optional, Recommended, Strong }

public enum DiskHealthStatus { Unknown, Good, Caution, Bad }

/// <summary>Declared in rising order, from not playable to comfortably above recommended.</summary>
public enum CompatibilityVerdict { MinimumNotMet, Below, Minimum, Recommended, Excellent }

public enum BenchmarkKind
{
    SingleCpu, MultiCpu, MemoryBandwidth, CpuCompressSt, CpuCompressMt,
    DiskSeqWrite, DiskSeqRead, DiskRandomWrite4K, DiskRandomRead4K, GpuFill, CpuAes,
}

public enum AutostartSource { RegistryCurrentUser, RegistryLocalMachine, StartupFolderUser, StartupFolderCommon }

public enum SleepFixKind { DisableWakeTimers, DisarmWakeDevice, DisableFastStartup }
