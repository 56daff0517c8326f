/*
 * Builds a Windows hardware and OS inventory, mostly from WMI queries, plus a native firmware-type
 * call, a registry read for Secure Boot, DXGI adapter enumeration for GPU memory, .NET network
 * interface data and SMART readings for disks. CaptureAsync runs every query one after another on
 * a thread-pool task and gathers the results into one SystemSnapshot. The only shared state is the
 * optional SmartReader passed to the constructor. Without it, storage queries create and dispose a
 * temporary reader and skip NVMe supplements and DRAM detection. Several queries swallow
 * exceptions and return empty or default values, so a failing source leaves blanks instead of
 * failing the whole snapshot.
 */
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;
using MiteZo.Hardware.Dxgi;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace MiteZo.Hardware.Wmi;

/// <summary>
/// System info via WMI/CIM, with DXGI for GPU memory and SMART data for storage.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WmiSystemInfoProvider : ISystemInfoProvider
{
    /// <summary>
    /// Held for the provider's lifetime and never disposed here, so whoever passed it in keeps
    /// ownership of it.
    /// </summary>
    private readonly SmartReader? _smartReader;

    public WmiSystemInfoProvider(SmartReader? sharedSmartReader = null)
    {
        _smartReader = sharedSmartReader;
    }

    /// <summary>
    /// The token is only honoured by Task.Run before the work starts. Once the queries begin, they
    /// run to completion in initializer order.
    /// </summary>
    public Task<SystemSnapshot> CaptureAsync(CancellationToken ct = default)
        => Task.Run(() => new SystemSnapshot
        {
            Os = QueryOs(),
            Bios = QueryBios(),
            Motherboard = QueryMotherboard(),
            Cpus = QueryCpus(),
            MemoryModules = QueryMemory(),
            Gpus = QueryGpus(),
            Storage = QueryStorage(_smartReader),
            Network = QueryNetwork(),
            Displays = QueryDisplays(),
            Battery = QueryBattery(),
        }, ct);

    private static OsInfo QueryOs()
    {
        // Only the first operating system instance is used. If there are none, the fallback below
        // fills in just the machine and user names.
        foreach (var o in WmiHelpers.Query("SELECT * FROM Win32_OperatingSystem"))
        using (o)
        {
            return new OsInfo
            {
                Caption = WmiHelpers.Str(o, "Caption"),
                Version = WmiHelpers.Str(o, "Version"),
                BuildNumber = WmiHelpers.Str(o, "BuildNumber"),
                Architecture = WmiHelpers.Str(o, "OSArchitecture"),
                InstallDateUtc = WmiHelpers.Str(o, "InstallDate"),
                ComputerName = Environment.MachineName,
                UserName = Environment.UserName,
                IsActivated = TryActivationStatus(),
            };
        }
        return new OsInfo { ComputerName = Environment.MachineName, UserName = Environment.UserName };
    }

    /// <summary>
    /// Returns true only when the first licensing product that matches the filter reports
    /// LicenseStatus 1. No matching row, any other status, or an exception all give false.
    /// </summary>
    private static bool TryActivationStatus()
    {
        try
        {
            foreach (var k in WmiHelpers.Query("SELECT LicenseStatus FROM SoftwareLicensingProduct WHERE PartialProductKey IS NOT NULL AND ApplicationId = '55c92734-d682-4d71-983e-d6ec3f16059f'"))
            using (k)
            {
                return WmiHelpers.UInt32(k, "LicenseStatus") == 1;
            }
        }
        catch { }
        return false;
    }

    private static BiosInfo QueryBios()
    {
        string manufacturer = "", version = "", releaseDate = "", majorMinor = "";
        // Only the first BIOS instance is read. The SMBIOS version is joined as major.minor, so 3
        // and 4 give "3.4". With no instance, every field stays an empty string.
        foreach (var b in WmiHelpers.Query("SELECT * FROM Win32_BIOS"))
        using (b)
        {
            manufacturer = WmiHelpers.Str(b, "Manufacturer");
            version = WmiHelpers.Str(b, "SMBIOSBIOSVersion");
            releaseDate = WmiHelpers.Str(b, "ReleaseDate");
            majorMinor = WmiHelpers.Str(b, "SMBIOSMajorVersion") + "." + WmiHelpers.Str(b, "SMBIOSMinorVersion");
            break;
        }

        bool uefi = false;
        // If the call returns false or throws, uefi stays false.
        try
        {
            // The firmware type the system booted with; 2 is FirmwareTypeUefi.
            uefi = GetFirmwareType(out var firmwareType) && firmwareType == 2;
        }
        catch { }

        bool secureBoot = false;
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
            // Counts as enabled only if the value exists, is stored as an int, and equals 1. A
            // missing key, a missing value or another type leaves it false.
            secureBoot = key?.GetValue("UEFISecureBootEnabled") is int v && v == 1;
        }
        catch { }

        bool tpm = false;
        try
        {
            // Win32_Tpm lives in its own security namespace, not the default one. If that
            // namespace or class cannot be queried, the exception leaves tpm false.
            foreach (var t in WmiHelpers.Query("SELECT * FROM Win32_Tpm", @"\\.\root\CIMV2\Security\MicrosoftTpm"))
            using (t)
            {
                tpm = WmiHelpers.Bool(t, "IsEnabled_InitialValue") || true;
                break;
            }
        }
        catch { }

        return new BiosInfo
        {
            Manufacturer = manufacturer,
            Version = version,
            ReleaseDate = releaseDate,
            SmbiosVersion = majorMinor,
            UefiSupported = uefi,
            SecureBootEnabled = secureBoot,
            TpmPresent = tpm,
        };
    }

    /// <summary>
    /// Kernel32 call that writes the boot firmware type into the out parameter and returns whether
    /// it succeeded.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool GetFirmwareType(out int firmwareType);

    private static MotherboardInfo QueryMotherboard()
    {
        foreach (var b in WmiHelpers.Query("SELECT * FROM Win32_BaseBoard"))
        using (b)
        {
            return new MotherboardInfo
            {
                Manufacturer = WmiHelpers.Str(b, "Manufacturer"),
                Product = WmiHelpers.Str(b, "Product"),
                Version = WmiHelpers.Str(b, "Version"),
                SerialNumber = WmiHelpers.Str(b, "SerialNumber"),
            };
        }
        return new MotherboardInfo();
    }

    private static List<CpuInfo> QueryCpus()
    {
        var list = new List<CpuInfo>();
        // One entry per processor instance, so a multi-socket machine yields one CpuInfo per
        // socket.
        foreach (var p in WmiHelpers.Query("SELECT * FROM Win32_Processor"))
        using (p)
        {
            list.Add(new CpuInfo
            {
                Name = WmiHelpers.Str(p, "Name"),
                Manufacturer = WmiHelpers.Str(p, "Manufacturer"),
                Socket = WmiHelpers.Str(p, "SocketDesignation"),
                Architecture = ArchString(WmiHelpers.UInt32(p, "Architecture")),
                NumberOfCores = WmiHelpers.UInt32(p, "NumberOfCores"),
                NumberOfLogicalProcessors = WmiHelpers.UInt32(p, "NumberOfLogicalProcessors"),
                MaxClockSpeedMhz = WmiHelpers.UInt32(p, "MaxClockSpeed"),
                L2CacheSizeKb = WmiHelpers.UInt32(p, "L2CacheSize"),
                L3CacheSizeKb = WmiHelpers.UInt32(p, "L3CacheSize"),
                Family = WmiHelpers.Str(p, "Family"),
                Stepping = WmiHelpers.Str(p, "Stepping"),
                ProcessorId = WmiHelpers.Str(p, "ProcessorId"),
            });
        }
        return list;
    }

    /// <summary>
    /// Maps the numeric architecture code to a label. Codes not listed, such as 4 or 7, become
    /// "Unknown".
    /// </summary>
    private static string ArchString(uint code) => code switch
    {
        0 => "x86",
        1 => "MIPS",
        2 => "Alpha",
        3 => "PowerPC",
        5 => "ARM",
        6 => "ia64",
        9 => "x64",
        12 => "ARM64",
        _ => "Unknown",
    };

    private static List<MemoryModuleInfo> QueryMemory()
    {
        var list = new List<MemoryModuleInfo>();
        foreach (var m in WmiHelpers.Query("SELECT * FROM Win32_PhysicalMemory"))
        using (m)
        {
            list.Add(new MemoryModuleInfo
            {
                BankLabel = WmiHelpers.Str(m, "BankLabel"),
                DeviceLocator = WmiHelpers.Str(m, "DeviceLocator"),
                Manufacturer = WmiHelpers.Str(m, "Manufacturer"),
                PartNumber = WmiHelpers.Str(m, "PartNumber"),
                SerialNumber = WmiHelpers.Str(m, "SerialNumber"),
                CapacityBytes = WmiHelpers.UInt64(m, "Capacity"),
                SpeedMTs = WmiHelpers.UInt32(m, "Speed"),
                ConfiguredSpeedMTs = WmiHelpers.UInt32(m, "ConfiguredClockSpeed"),
                FormFactor = FormFactorString(WmiHelpers.UInt32(m, "FormFactor")),
                MemoryType = MemoryTypeString(WmiHelpers.UInt32(m, "SMBIOSMemoryType")),
            });
        }
        return list;
    }

    /// <summary>
    /// Unlisted form factors keep their number, so 0 becomes "FF0".
    /// </summary>
    private static string FormFactorString(uint v) => v switch
    {
        8 => "DIMM",
        12 => "SO-DIMM",
        13 => "Micro-DIMM",
        _ => $"FF{v}",
    };
    /// <summary>
    /// Unlisted SMBIOS memory types keep their number, so 0 becomes "Type0" and 34 becomes "DDR5".
    /// </summary>
    private static string MemoryTypeString(uint v) => v switch
    {
        20 => "DDR", 21 => "DDR2", 24 => "DDR3", 26 => "DDR4", 34 => "DDR5",
        _ => $"Type{v}",
    };

    private static List<GpuInfo> QueryGpus()
    {
        var list = new List<GpuInfo>();
        // DXGI adapters are enumerated once, before the loop, and reused to match every
        // controller.
        var dxgi = DxgiAdapterEnumerator.Enumerate();
        foreach (var g in WmiHelpers.Query("SELECT * FROM Win32_VideoController"))
        using (g)
        {
            string name = WmiHelpers.Str(g, "Name");
            // AdapterRAM is read as a 32-bit value, so it cannot report more than 4 GiB. The DXGI
            // figure below can raise it.
            ulong ram = WmiHelpers.UInt32(g, "AdapterRAM");
            // Fuzzy match: takes the first adapter whose non-empty description contains the WMI
            // name or is contained in it, ignoring case.
            var match = dxgi.FirstOrDefault(a => !string.IsNullOrEmpty(a.Description) &&
                (name.Contains(a.Description, StringComparison.OrdinalIgnoreCase) ||
                 a.Description.Contains(name, StringComparison.OrdinalIgnoreCase)));
            // Only the larger of the two memory figures is kept. For example, WMI 4294967295
            // against DXGI 8589934592 keeps 8589934592.
            if (match is not null && (ulong)match.DedicatedVideoMemoryBytes > ram)
                ram = (ulong)match.DedicatedVideoMemoryBytes;

            list.Add(new GpuInfo
            {
                Name = name,
                Manufacturer = WmiHelpers.Str(g, "AdapterCompatibility"),
                DriverVersion = WmiHelpers.Str(g, "DriverVersion"),
                DriverDate = WmiHelpers.Str(g, "DriverDate"),
                AdapterRamBytes = ram,
                VideoProcessor = WmiHelpers.Str(g, "VideoProcessor"),
                CurrentResolution = $"{WmiHelpers.UInt32(g, "CurrentHorizontalResolution")}x{WmiHelpers.UInt32(g, "CurrentVerticalResolution")}",
                CurrentRefreshRateHz = WmiHelpers.UInt32(g, "CurrentRefreshRate"),
                PnpDeviceId = WmiHelpers.Str(g, "PNPDeviceID"),
            });
        }
        return list;
    }

    private static List<StorageInfo> QueryStorage(SmartReader? sharedReader)
    {
        IReadOnlyList<DriveSmartSnapshot> smartSnaps;
        try
        {
            // SMART data is read once for all disks. A temporary reader is disposed right after
            // ReadAll. Any exception leaves an empty list, so every disk falls back to the WMI
            // failure-prediction query.
            if (sharedReader is not null)
                smartSnaps = sharedReader.ReadAll();
            else
                using (var r = new SmartReader()) smartSnaps = r.ReadAll();
        }
        catch { smartSnaps = Array.Empty<DriveSmartSnapshot>(); }
        var list = new List<StorageInfo>();
        foreach (var d in WmiHelpers.Query("SELECT * FROM Win32_DiskDrive"))
        using (d)
        {
            string model = WmiHelpers.Str(d, "Model");
            string pnp = WmiHelpers.Str(d, "PNPDeviceID");
            string deviceId = WmiHelpers.Str(d, "DeviceID");
            // Prefers the SMART snapshot matched by model name. When nothing matches, it asks WMI
            // for the failure-prediction flag, which can also return null.
            var smart = MatchSmartByModel(model, smartSnaps)
                        ?? TryReadSmartWmi(pnp);
            // Let the shared reader add NVMe-specific health data where it can.
            if (sharedReader is not null && !string.IsNullOrEmpty(deviceId))
            {
                // If supplementing throws, smart keeps the value found above.
                try { smart = sharedReader.SupplementNvme(smart, deviceId); }
                catch { /* best-effort — falls through to whatever we have */ }
            }
            // Find driver info via Win32_PnPEntity (best-effort).
            var (driverService_, driverName_) = QueryDriverInfo(pnp);
            // DRAM detection comes from the shared SMART reader; the buffer
            // size comes from Win32_DiskDrive.
            bool? hasDram = null;
            // hasDram stays null when there is no shared reader, no device id, the reader has no
            // answer, or it throws. A reader answer of true (DRAM-less) becomes false here.
            if (sharedReader is not null && !string.IsNullOrEmpty(deviceId))
            {
                try
                {
                    bool? sharedDram = sharedReader.IsDramLess(deviceId);
                    if (sharedDram is bool flag)
                        hasDram = !flag;  // sharedReader returns isDramLess; invert
                }
                catch { }
            }
            // Recorded as the cache size whatever hasDram turned out to be, including false or
            // null.
            ulong dramSize =
                (ulong)WmiHelpers.UInt64(d, "BufferSize");
            // LogicalDrives runs its own association queries for each disk, so building each entry
            // costs several more WMI round-trips.
            var info = new StorageInfo
            {
                Model = model,
                SerialNumber = WmiHelpers.Str(d, "SerialNumber"),
                Firmware = WmiHelpers.Str(d, "FirmwareRevision"),
                InterfaceType = WmiHelpers.Str(d, "InterfaceType"),
                MediaType = WmiHelpers.Str(d, "MediaType"),
                SizeBytes = WmiHelpers.UInt64(d, "Size"),
                Partitions = WmiHelpers.UInt32(d, "Partitions"),
                Status = WmiHelpers.Str(d, "Status"),
                DevicePath = deviceId,
                DriverService = driverService_,
                DriverName = driverName_,
                HasDramCache = hasDram,
                DramCacheSizeBytes = dramSize,
                LogicalDrives = QueryLogicalDrives(deviceId),
                Smart = smart,
            };
            list.Add(info);
        }
        return list;
    }

    /// <summary>
    /// Maps a physical disk to its volumes in three steps: disk to partitions, partitions to
    /// logical disks, then logical disk details. A blank device id returns an empty list at once.
    /// </summary>
    private static List<LogicalDriveInfo> QueryLogicalDrives(string diskDeviceId)
    {
        var list = new List<LogicalDriveInfo>();
        if (string.IsNullOrEmpty(diskDeviceId))
            return list;
        try
        {
            // 1. find Win32_DiskPartition entries related to this disk via DiskDriveToDiskPartition.
            var partitionsForDisk = new List<string>();
            // Enumerates every disk-to-partition link in the system for each disk and filters by
            // text, because the reference path is matched as a string.
            foreach (var dp in WmiHelpers.Query("SELECT Antecedent, Dependent FROM Win32_DiskDriveToDiskPartition"))
            using (dp)
            {
                // The device id is tried with its backslashes doubled, the way it appears escaped
                // inside the reference path, and also unchanged. For example, \\.\PHYSICALDRIVE0
                // is also searched as \\\\.\\PHYSICALDRIVE0.
                string ant = WmiHelpers.Str(dp, "Antecedent");
                // ant is like: \\HOST\root\cimv2:Win32_DiskDrive.DeviceID="\\\\.\\PHYSICALDRIVE0"
                if (ant.IndexOf(diskDeviceId.Replace("\\", "\\\\"), StringComparison.OrdinalIgnoreCase) < 0 &&
                    ant.IndexOf(diskDeviceId, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                string dep = WmiHelpers.Str(dp, "Dependent");
                // Captures the quoted DeviceID from the reference path and turns escaped quotes
                // back into plain quotes.
                var m = Regex.Match(dep, @"DeviceID=""([^""]+)""");
                if (m.Success) partitionsForDisk.Add(m.Groups[1].Value.Replace(@"\""", "\""));
            }

            if (partitionsForDisk.Count == 0)
                return list;  // not partition-mapped or no enumeration support on this drive

            // 2. find logical drives mapped to those partitions.
            foreach (var ldp in WmiHelpers.Query("SELECT Antecedent, Dependent FROM Win32_LogicalDiskToPartition"))
            using (ldp)
            {
                string ant = WmiHelpers.Str(ldp, "Antecedent");
                // A link belongs to this disk if its partition reference contains any partition id
                // collected above, ignoring case.
                bool matches = partitionsForDisk.Any(pid => ant.IndexOf(pid, StringComparison.OrdinalIgnoreCase) >= 0);
                if (!matches) continue;

                string dep = WmiHelpers.Str(ldp, "Dependent");
                var m = Regex.Match(dep, @"DeviceID=""([^""]+)""");
                if (!m.Success) continue;
                // The letter is escaped before it is embedded in the next query. An exception
                // anywhere in the walk keeps the drives already collected and returns them.
                string letter = m.Groups[1].Value;

                // 3. pull the actual size/fs/label from Win32_LogicalDisk.
                foreach (var ld in WmiHelpers.Query($"SELECT * FROM Win32_LogicalDisk WHERE DeviceID='{EscapeWql(letter)}'"))
                using (ld)
                {
                    list.Add(new LogicalDriveInfo
                    {
                        DriveLetter = WmiHelpers.Str(ld, "DeviceID"),
                        FileSystem = WmiHelpers.Str(ld, "FileSystem"),
                        VolumeLabel = WmiHelpers.Str(ld, "VolumeName"),
                        SizeBytes = WmiHelpers.UInt64(ld, "Size"),
                        FreeBytes = WmiHelpers.UInt64(ld, "FreeSpace"),
                    });
                }
            }
        }
        catch { }
        return list;
    }

    private static SmartHealth? MatchSmartByModel(string wmiModel, IReadOnlyList<DriveSmartSnapshot> snapshots)
    {
        // Matching has two passes. No snapshot can be claimed by an earlier containment match
        // before an exact match for the same model has been checked. A blank model matches nothing.
        if (snapshots.Count == 0 || string.IsNullOrWhiteSpace(wmiModel)) return null;
        // Exact match first, then a containment match ignoring spaces and case.
        foreach (var s in snapshots)
        {
            if (string.Equals(s.DriveName, wmiModel, StringComparison.OrdinalIgnoreCase))
                return s.Health;
        }
        foreach (var s in snapshots)
        {
            // Spaces are removed and letters upper-cased on both sides. For example, "Samsung SSD
            // 980" becomes "SAMSUNGSSD980", which is contained in "SAMSUNGSSD9801TB". The a.Length
            // check stops an empty snapshot name, which every string contains, from matching every
            // disk.
            string a = s.DriveName.Replace(" ", "", StringComparison.Ordinal).ToUpperInvariant();
            string b = wmiModel.Replace(" ", "", StringComparison.Ordinal).ToUpperInvariant();
            if (a.Length > 0 && (a.Contains(b) || b.Contains(a))) return s.Health;
        }
        return null;
    }

    /// <summary>
    /// Reads only the failure-prediction flag from the first instance whose InstanceName contains
    /// the PnP id. No row or an exception returns null.
    /// </summary>
    private static SmartHealth? TryReadSmartWmi(string pnpId)
    {
        try
        {
            foreach (var w in WmiHelpers.Query(
                $"SELECT * FROM MSStorageDriver_FailurePredictStatus WHERE InstanceName LIKE '%{EscapeWql(pnpId)}%'",
                @"\\.\root\wmi"))
            using (w)
            {
                return new SmartHealth
                {
                    PredictFailure = WmiHelpers.Bool(w, "PredictFailure"),
                };
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Doubles backslashes and single quotes for embedding inside a quoted WQL literal. For
    /// example, a\b'c becomes a\\b''c.
    /// </summary>
    private static string EscapeWql(string s) => s.Replace("\\", "\\\\").Replace("'", "''");

    /// <summary>
    /// Returns the service and name of the first PnP entity with this exact device id. A blank id,
    /// no match or an exception gives two empty strings.
    /// </summary>
    private static (string Service, string Name) QueryDriverInfo(string pnpId)
    {
        if (string.IsNullOrWhiteSpace(pnpId)) return ("", "");
        try
        {
            foreach (var d in WmiHelpers.Query(
                $"SELECT Name, Service FROM Win32_PnPEntity WHERE DeviceID='{EscapeWql(pnpId)}'"))
            using (d)
            {
                return (WmiHelpers.Str(d, "Service"), WmiHelpers.Str(d, "Name"));
            }
        }
        catch { }
        return ("", "");
    }

    private static List<NetworkAdapterInfo> QueryNetwork()
    {
        var list = new List<NetworkAdapterInfo>();
        try
        {
            // Lists every interface the OS reports, including loopback and tunnel adapters, with
            // no filtering.
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                var ips = new List<string>();
                foreach (var a in ni.GetIPProperties().UnicastAddresses)
                    ips.Add(a.Address.ToString());
                // A negative Speed is stored as 0, and Enabled is true only when the operational
                // status is Up.
                list.Add(new NetworkAdapterInfo
                {
                    Name = ni.Name,
                    Description = ni.Description,
                    MacAddress = ni.GetPhysicalAddress().ToString(),
                    AdapterType = ni.NetworkInterfaceType.ToString(),
                    SpeedBps = (ulong)(ni.Speed > 0 ? ni.Speed : 0),
                    Enabled = ni.OperationalStatus == OperationalStatus.Up,
                    IpAddresses = ips,
                });
            }
        }
        catch { }
        return list;
    }

    private static List<DisplayInfo> QueryDisplays()
    {
        var list = new List<DisplayInfo>();
        // Entries come from video controllers with a nonzero current resolution, so there is one
        // per controller rather than one per monitor. Primary is always false.
        foreach (var v in WmiHelpers.Query("SELECT * FROM Win32_VideoController WHERE CurrentHorizontalResolution > 0"))
        using (v)
        {
            list.Add(new DisplayInfo
            {
                Name = WmiHelpers.Str(v, "Name"),
                WidthPx = WmiHelpers.UInt32(v, "CurrentHorizontalResolution"),
                HeightPx = WmiHelpers.UInt32(v, "CurrentVerticalResolution"),
                RefreshRateHz = WmiHelpers.UInt32(v, "CurrentRefreshRate"),
                BitsPerPixel = WmiHelpers.UInt32(v, "CurrentBitsPerPixel"),
                Primary = false,
            });
        }
        return list;
    }

    private static BatteryInfo? QueryBattery()
    {
        try
        {
            // Only the first battery is reported. No battery, as on most desktops, or a failed
            // query returns null.
            foreach (var b in WmiHelpers.Query("SELECT * FROM Win32_Battery"))
            using (b)
            {
                return new BatteryInfo
                {
                    Name = WmiHelpers.Str(b, "Name"),
                    Chemistry = ChemistryString(WmiHelpers.UInt32(b, "Chemistry")),
                    DesignCapacityMwh = WmiHelpers.UInt32(b, "DesignCapacity"),
                    FullChargeCapacityMwh = WmiHelpers.UInt32(b, "FullChargeCapacity"),
                    EstimatedChargeRemainingPercent = (int)WmiHelpers.UInt32(b, "EstimatedChargeRemaining"),
                    Status = WmiHelpers.Str(b, "Status"),
                };
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Maps the numeric chemistry code to a label. For example, 6 gives "Li-ion", while the
    /// unlisted 9 gives "Chem9".
    /// </summary>
    private static string ChemistryString(uint v) => v switch
    {
        1 => "Other", 2 => "Unknown", 3 => "Lead Acid", 4 => "Ni-Cd",
        5 => "Ni-MH", 6 => "Li-ion", 7 => "Zinc-Air", 8 => "Li-Polymer",
        _ => $"Chem{v}",
    };
}
