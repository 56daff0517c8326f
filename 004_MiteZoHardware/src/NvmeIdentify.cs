/*
 * Reads drive health on Windows through LibreHardwareMonitor and can fill gaps from direct NVMe
 * reads. SmartReader owns one Computer with only storage enabled. The Computer is opened lazily on
 * the first ReadAll and closed by Dispose, both under the same lock. Each ReadAll refreshes the
 * hardware tree with UpdateVisitor, then turns every storage device's sensors into a SmartHealth
 * by matching sensor names. IsDramLess and SupplementNvme go to NvmeSmartReader instead, and any
 * failure there becomes null or the unchanged input.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace MiteZo.Hardware;

/// <summary>
/// Carries an Identify Controller read; IsDramLess looks only at Success and LikelyDramLess.
/// </summary>
internal sealed record NvmeIdentifyResult
{
    public bool Success { get; init; }

    public bool HmbSupported { get; init; }
    public uint HmbMinSize4K { get; init; }
    public uint HmbMaxDescriptors { get; init; }
    public bool LikelyDramLess { get; init; }
}

[SupportedOSPlatform("windows")]
public sealed class SmartReader : IDisposable
{
    /// <summary>
    /// Created once in the constructor and reused, so every ReadAll refreshes the same sensor
    /// objects.
    /// </summary>
    private readonly LibreHardwareMonitor.Hardware.Computer _computer;
    private bool _opened;
    private bool _disposed;
    private readonly object _gate = new();

    public SmartReader()
    {
        _computer = new LibreHardwareMonitor.Hardware.Computer
        {
            IsStorageEnabled = true,
        };
    }

    /// <summary>
    /// Enumerates every physical drive LHM thinks it can see, with any SMART attributes
    /// the firmware chooses to expose. Safe to call repeatedly; each call refreshes.
    /// </summary>
    public IReadOnlyList<DriveSmartSnapshot> ReadAll()
    {
        // The lock keeps ReadAll from running alongside Dispose, which could otherwise close the
        // Computer mid-read.
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_opened)
            {
                _computer.Open();
                _opened = true;
            }

            // Sensor values are only current after this update pass, so it must come before
            // BuildSnapshot reads them.
            _computer.Accept(new UpdateVisitor());

            var snapshots = new List<DriveSmartSnapshot>();
            // Only the top-level hardware list is scanned, and every entry that is not Storage is
            // skipped.
            foreach (var hw in _computer.Hardware)
            {
                if (hw.HardwareType != LibreHardwareMonitor.Hardware.HardwareType.Storage)
                    continue;
                snapshots.Add(BuildSnapshot(hw));
            }
            return snapshots;
        }
    }

    /// <summary>
    /// Queries the NVMe Identify Controller data to detect whether a drive is likely
    /// DRAM-less. Returns null when the data cannot be read.
    /// </summary>
    public bool? IsDramLess(string devicePath)
    {
        if (string.IsNullOrEmpty(devicePath))
            return null;

        // Unlike ReadAll and Dispose, this runs without taking _gate.
        ObjectDisposedException.ThrowIf(_disposed, this);
        try
        {
            var result = NvmeSmartReader.TryReadIdentifyController(devicePath);
            // A null result gives null ?? true, and Success false gives true, so both cases return
            // null.
            if (!result?.Success ?? true)
                return null;
            return result!.LikelyDramLess;
        }
        catch
        {
            // Any exception from the NVMe read is reported as "unknown" rather than passed to the
            // caller.
            return null;
        }
    }

    /// <summary>
    /// Supplements an existing SmartHealth with NVMe SMART log data for fields LHM left empty.
    /// Never overwrites a field LHM provided.
    /// </summary>
    public Core.Models.SmartHealth SupplementNvme(
        Core.Models.SmartHealth existing, string devicePath)
    {
        if (string.IsNullOrEmpty(devicePath))
            return existing;

        NvmeSmartLog? nvme;
        try
        {
            nvme = NvmeSmartReader.TryReadDrive(devicePath);
        }
        catch
        {
            return existing;
        }

        if (nvme is null)
            return existing;

        // A null existing value is replaced with an empty SmartHealth, so every field can come
        // from the NVMe log.
        return MergeNvme(existing ?? new Core.Models.SmartHealth(), nvme);
    }

    private static Core.Models.SmartHealth MergeNvme(
        Core.Models.SmartHealth lhm, NvmeSmartLog nvme)
    {
        // A zero NVMe counter is treated as absent, so 0 hours stays null instead of filling the
        // field.
        uint? powerOnHours = lhm.PowerOnHours ?? (nvme.PowerOnHours > 0 ? (uint)nvme.PowerOnHours : null);
        uint? powerCycles = lhm.PowerCycleCount ?? (nvme.PowerCycles > 0 ? (uint)nvme.PowerCycles : null);
        // NVMe data units are thousands of 512-byte blocks, so 2 units gives 1,024,000 bytes.
        ulong? bytesRead = lhm.DataReadBytes ?? (nvme.DataUnitsRead > 0 ? (ulong)(nvme.DataUnitsRead * 512_000.0) : null);
        ulong? bytesWritten = lhm.DataWrittenBytes ?? (nvme.DataUnitsWritten > 0 ? (ulong)(nvme.DataUnitsWritten * 512_000.0) : null);
        float? temp = lhm.TemperatureC ?? nvme.TemperatureC;
        // A PercentageUsed of 7 gives health 93; values above 100 leave health null.
        int? health = lhm.HealthPercent ?? (nvme.PercentageUsed <= 100 ? 100 - nvme.PercentageUsed : null);

        // When nothing was filled in, the original instance is returned unchanged, with its own
        // Status.
        if (powerOnHours == lhm.PowerOnHours && powerCycles == lhm.PowerCycleCount
            && bytesRead == lhm.DataReadBytes && bytesWritten == lhm.DataWrittenBytes
            && temp == lhm.TemperatureC && health == lhm.HealthPercent)
        {
            return lhm;
        }

        // Status is recomputed because the filled-in health or temperature can change the outcome.
        return new Core.Models.SmartHealth
        {
            HealthPercent = health,
            TemperatureC = temp,
            PowerOnHours = powerOnHours,
            PowerCycleCount = powerCycles,
            DataReadBytes = bytesRead,
            DataWrittenBytes = bytesWritten,
            ReallocatedSectors = lhm.ReallocatedSectors,
            PendingSectors = lhm.PendingSectors,
            UncorrectableErrors = lhm.UncorrectableErrors,
            PredictFailure = lhm.PredictFailure,
            Status = DeriveStatus(
                health is null ? null : (float?)health,
                lhm.ReallocatedSectors is null ? null : (float?)lhm.ReallocatedSectors,
                lhm.PendingSectors is null ? null : (float?)lhm.PendingSectors,
                lhm.UncorrectableErrors is null ? null : (float?)lhm.UncorrectableErrors,
                temp),
        };
    }

    private static DriveSmartSnapshot BuildSnapshot(LibreHardwareMonitor.Hardware.IHardware hw)
    {
        float? temp = null;
        float? life = null;
        float? powerOn = null;
        float? powerCycles = null;
        float? bytesRead = null;
        float? bytesWritten = null;
        float? realloc = null;
        float? pending = null;
        float? uncorr = null;

        foreach (var sensor in hw.Sensors)
        {
            // Sensors without a current value are ignored entirely.
            if (sensor.Value is not { } v) continue;
            var name = sensor.Name;
            switch (sensor.SensorType)
            {
                case LibreHardwareMonitor.Hardware.SensorType.Temperature:
                    // The first temperature sensor wins, so later ones, such as a second thermal
                    // sensor, are dropped.
                    temp ??= v;
                    break;
                case LibreHardwareMonitor.Hardware.SensorType.Level:
                    // Remaining life takes the first matching level. A "Percentage Used" of 12
                    // becomes 88, and 120 clamps to 0.
                    if (ContainsAny(name, "Remaining Life", "Wear Level", "Available Spare", "Percentage Used"))
                    {
                        if (name.Contains("Percentage Used", StringComparison.OrdinalIgnoreCase))
                            life ??= Math.Max(0, 100f - v);
                        else
                            life ??= v;
                    }
                    break;
                // These use plain assignment, so if several sensors match, the last one wins. The
                // branch order decides which field a name lands in.
                case LibreHardwareMonitor.Hardware.SensorType.SmallData:
                    // LHM surfaces the SMART counters we care about as SmallData sensors;
                    // match on substrings because the names vary between drives.
                    if (ContainsAny(name, "Power On Hours", "Power-On Hours")) powerOn = v;
                    else if (ContainsAny(name, "Power Cycle Count", "Power Cycles")) powerCycles = v;
                    else if (ContainsAny(name, "Reallocated", "Remapped")) realloc = v;
                    else if (ContainsAny(name, "Pending Sector", "Current Pending")) pending = v;
                    else if (ContainsAny(name, "Uncorrectable", "Offline Uncorrectable")) uncorr = v;
                    break;
                // Byte counters are taken as gigabytes and scaled by 1024³ below, so 1.5 becomes
                // 1,610,612,736 bytes.
                case LibreHardwareMonitor.Hardware.SensorType.Data:
                    if (ContainsAny(name, "Data Read", "Total Host Reads", "Total Bytes Read"))
                        bytesRead ??= v;
                    else if (ContainsAny(name, "Data Written", "Total Host Writes", "Total Bytes Written"))
                        bytesWritten ??= v;
                    break;
            }
        }

        // Math.Round rounds halves to even, so a life of 92.5 gives 92. The counts cast straight
        // to uint and truncate.
        var health = new Core.Models.SmartHealth
        {
            HealthPercent = life.HasValue ? (int?)Math.Round(life.Value) : null,
            TemperatureC = temp,
            PowerOnHours = powerOn.HasValue ? (uint?)Math.Round(powerOn.Value) : null,
            PowerCycleCount = powerCycles.HasValue ? (uint?)Math.Round(powerCycles.Value) : null,
            DataReadBytes = bytesRead.HasValue ? (ulong?)(bytesRead.Value * 1024.0 * 1024 * 1024) : null,
            DataWrittenBytes = bytesWritten.HasValue ? (ulong?)(bytesWritten.Value * 1024.0 * 1024 * 1024) : null,
            ReallocatedSectors = realloc.HasValue ? (uint?)realloc.Value : null,
            PendingSectors = pending.HasValue ? (uint?)pending.Value : null,
            UncorrectableErrors = uncorr.HasValue ? (uint?)uncorr.Value : null,
            Status = DeriveStatus(life, realloc, pending, uncorr, temp),
        };
        return new DriveSmartSnapshot(hw.Name, health);
    }

    private static Core.Models.DiskHealthStatus DeriveStatus(
        float? life, float? realloc, float? pending, float? uncorr, float? temp)
    {
        // Sector errors are checked before wear, so a drive with 90% life and one reallocated
        // sector is Bad. A null count never raises the status.
        if ((realloc is > 0) || (uncorr is > 0))
            return Core.Models.DiskHealthStatus.Bad;
        if (pending is > 0)
            return Core.Models.DiskHealthStatus.Caution;
        if (life is < 10)
            return Core.Models.DiskHealthStatus.Bad;
        if (life is < 30)
            return Core.Models.DiskHealthStatus.Caution;
        // Temperature is checked last, so life 25 at 70 °C reports Caution because of life.
        if (temp is >= 65)
            return Core.Models.DiskHealthStatus.Caution;
        // Good needs at least a life or temperature reading. A drive that reports only zero error
        // counts is Unknown.
        if (life.HasValue || temp.HasValue)
            return Core.Models.DiskHealthStatus.Good;
        return Core.Models.DiskHealthStatus.Unknown;
    }

    private static bool ContainsAny(string source, params string[] candidates)
    {
        foreach (var c in candidates)
        {
            if (source.Contains(c, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Repeated Dispose calls do nothing after the first one.
            if (_disposed) return;
            _disposed = true;
            if (_opened)
            {
                // Close is attempted only if Open ran. Its exceptions are swallowed so that
                // Dispose never throws.
                try { _computer.Close(); } catch { /* best-effort */ }
            }
        }
    }

    /// <summary>IVisitor that walks the hardware tree so every IHardware.Sensors list is populated.</summary>
    private sealed class UpdateVisitor : LibreHardwareMonitor.Hardware.IVisitor
    {
        /// <summary>
        /// Traverse hands each top-level hardware to VisitHardware.
        /// </summary>
        public void VisitComputer(LibreHardwareMonitor.Hardware.IComputer computer)
            => computer.Traverse(this);

        public void VisitHardware(LibreHardwareMonitor.Hardware.IHardware hardware)
        {
            // Update runs before recursing, so a parent is refreshed ahead of its sub-hardware.
            hardware.Update();
            foreach (var sub in hardware.SubHardware)
                sub.Accept(this);
        }

        /// <summary>
        /// Nothing is done per sensor; values are read later in BuildSnapshot once updates finish.
        /// </summary>
        public void VisitSensor(LibreHardwareMonitor.Hardware.ISensor sensor)
        {
        }

        public void VisitParameter(LibreHardwareMonitor.Hardware.IParameter parameter)
        {
        }
    }
}

/// <summary>One drive + its parsed health attributes from a single SmartReader.ReadAll() pass.</summary>
public sealed record DriveSmartSnapshot(string DriveName, Core.Models.SmartHealth Health);
