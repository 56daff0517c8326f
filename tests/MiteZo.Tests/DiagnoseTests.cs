using LibreHardwareMonitor.Hardware;
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;
using MiteZo.Diagnose;
using MiteZo.Diagnose.Games;
using MiteZo.Diagnose.Power;
using MiteZo.Diagnose.Processes;
using MiteZo.Hardware;

namespace MiteZo.Tests;

public sealed class DiagnoseTests
{
    private const ulong GiB = 1UL << 30;

    private static SensorReading Temp(HardwareKind kind, double value, string hw = "HW") =>
        new($"/{kind}/t", "Temperature", hw, kind, SensorKind.Temperature, value, null, null, DateTime.UtcNow);

    private static async Task<List<DiagnosticFinding>> Run(IDiagnostic check, SystemSnapshot snapshot, params SensorReading[] sensors) =>
        (await new DiagnosticEngine([check]).RunAllAsync(snapshot, sensors)).Findings;

    [Theory]
    [InlineData(29_000u, DiagnosticSeverity.Critical, "battery-replace")]
    [InlineData(37_500u, DiagnosticSeverity.Warning, null)]
    [InlineData(45_000u, DiagnosticSeverity.Ok, null)]
    public async Task Battery_wear_bands(uint fullCharge, DiagnosticSeverity expected, string? anchor)
    {
        var s = new SystemSnapshot { Battery = new BatteryInfo { DesignCapacityMwh = 50_000, FullChargeCapacityMwh = fullCharge } };
        var f = Assert.Single(await Run(new BatteryDiagnostic(), s));
        Assert.Equal((expected, anchor), (f.Severity, f.AffiliateAnchor));
    }

    [Fact]
    public async Task Storage_grades_smart_life_free_space_and_drive_temperature()
    {
        static LogicalDriveInfo Vol(ulong freePercent) => new() { DriveLetter = "X:", SizeBytes = 100 * GiB, FreeBytes = freePercent * GiB };
        static StorageInfo Disk(SmartHealth smart, params LogicalDriveInfo[] vols) =>
            new() { Model = "Disk", MediaType = "Fixed hard disk media", InterfaceType = "IDE", Smart = smart, LogicalDrives = [.. vols] };
        var s = new SystemSnapshot
        {
            Storage =
            [
                Disk(new SmartHealth { Status = DiskHealthStatus.Bad }, Vol(1)),
                Disk(new SmartHealth { Status = DiskHealthStatus.Caution, ReallocatedSectors = 8, HealthPercent = 5 }, Vol(4)),
                Disk(new SmartHealth { Status = DiskHealthStatus.Caution, ReallocatedSectors = 0, PendingSectors = 3 }, Vol(12), Vol(50)),
            ],
        };

        var findings = await Run(new StorageDiagnostic(), s,
            Temp(HardwareKind.Storage, 76), Temp(HardwareKind.Storage, 72), Temp(HardwareKind.Storage, 60), Temp(HardwareKind.Cpu, 99));

        Assert.Equal(
        [
            (DiagnosticSeverity.Critical, "diag.storage.fail.title", "diag.storage.fail.desc", "ssd-replace"),
            (DiagnosticSeverity.Warning, "diag.storage.caution.title", "diag.storage.caution.reallocated", "ssd-replace"),
            (DiagnosticSeverity.Critical, "diag.storage.eol.title", "diag.storage.eol.desc", "ssd-replace"),
            (DiagnosticSeverity.Critical, "diag.storage.space.crit.title", "diag.storage.space.crit.desc", "ssd-upgrade"),
            (DiagnosticSeverity.Warning, "diag.storage.caution.title", "diag.storage.caution.pending", "ssd-replace"),
            (DiagnosticSeverity.Warning, "diag.storage.space.warn.title", "diag.storage.space.warn.desc", null),
            (DiagnosticSeverity.Critical, "diag.storage.thermal.crit.title", "diag.storage.thermal.crit.desc", "nvme-heatsink"),
            (DiagnosticSeverity.Warning, "diag.storage.thermal.warn.title", "diag.storage.thermal.warn.desc", "nvme-heatsink"),
        ], findings.Select(f => (f.Severity, f.Title, f.Description, f.AffiliateAnchor)));
    }

    [Theory]
    [InlineData(84.9, 81.9, "Ok,Ok")]
    [InlineData(85.0, 82.0, "Warning,Warning")]
    [InlineData(95.0, 90.0, "Critical,Critical")]
    [InlineData(null, 91.0, "Critical")]
    [InlineData(null, null, "")]
    public async Task Thermal_grades_hottest_cpu_and_gpu_sensor(double? cpu, double? gpu, string expected)
    {
        var sensors = new List<SensorReading> { Temp(HardwareKind.Storage, 99) };
        if (cpu is { } c) sensors.AddRange([Temp(HardwareKind.Cpu, 40), Temp(HardwareKind.Cpu, c)]);
        if (gpu is { } g) sensors.AddRange([Temp(HardwareKind.GpuAmd, g), Temp(HardwareKind.GpuNvidia, 30)]);

        var findings = await Run(new ThermalDiagnostic(85, 95, 82, 90), new SystemSnapshot(), [.. sensors]);

        Assert.Equal(expected, string.Join(",", findings.Select(f => f.Severity)));
        Assert.All(findings, f => Assert.Equal(DiagnosticCategory.Thermal, f.Category));
        if (gpu is not null) Assert.StartsWith("diag.thermal.gpu", findings[^1].Title);
    }

    [Theory]
    [InlineData("matched", "diag.memory.ok.title")]
    [InlineData("xmp-off", "diag.memory.slow.title")]
    [InlineData("mixed", "diag.memory.mismatch.title")]
    [InlineData("none", "")]
    public async Task Memory_flags_speed_below_rating_and_mismatched_modules(string config, string expected)
    {
        static MemoryModuleInfo M(ulong gb, uint rated, uint configured, string part) =>
            new() { CapacityBytes = gb * GiB, SpeedMTs = rated, ConfiguredSpeedMTs = configured, PartNumber = part };
        List<MemoryModuleInfo> modules = config switch
        {
            "matched" => [M(8, 3200, 3200, "CMK16GX4M2B3200C16 "), M(8, 3200, 3200, "CMK16GX4M2B3200C16")],
            "xmp-off" => [M(8, 3600, 2133, "F4-3600C16"), M(8, 3600, 2133, "F4-3600C16")],
            "mixed" => [M(8, 3200, 3200, "A"), M(16, 3200, 3200, "B")],
            _ => [],
        };

        var findings = await Run(new MemoryConfigDiagnostic(), new SystemSnapshot { MemoryModules = modules });

        Assert.Equal(expected, string.Join(",", findings.Select(f => f.Title)));
    }

    private sealed class ThrowingCheck : IDiagnostic
    {
        public DiagnosticCategory Category => DiagnosticCategory.Memory;
        public string DisplayName => "boom";
        public Task<IReadOnlyList<DiagnosticFinding>> RunAsync(SystemSnapshot snapshot, IReadOnlyList<SensorReading> sensors, CancellationToken ct = default) =>
            throw new InvalidOperationException("sensor bus gone");
    }

    [Fact]
    public async Task A_failing_check_becomes_a_warning_and_the_rest_still_run()
    {
        var s = new SystemSnapshot { Battery = new BatteryInfo { DesignCapacityMwh = 100, FullChargeCapacityMwh = 95 } };
        var report = await new DiagnosticEngine([new ThrowingCheck(), new BatteryDiagnostic()]).RunAllAsync(s, []);

        Assert.Equal(
            [(DiagnosticCategory.Memory, DiagnosticSeverity.Warning, "sensor bus gone"), (DiagnosticCategory.Battery, DiagnosticSeverity.Ok, "diag.battery.ok.desc")],
            report.Findings.Select(f => (f.Category, f.Severity, f.Description)));
    }

    [Fact]
    public void Prescriptions_rank_by_urgency_then_severity_and_add_system_suggestions()
    {
        DiagnosticFinding F(DiagnosticSeverity sev, string title, string? anchor = null) => new(DiagnosticCategory.Storage, sev, title, "d", null, anchor);
        var report = new DiagnosticReport
        {
            Findings =
            [
                F(DiagnosticSeverity.Info, "info"), F(DiagnosticSeverity.Warning, "warn", "ssd-replace"),
                F(DiagnosticSeverity.Error, "error"), F(DiagnosticSeverity.Critical, "crit", "battery-replace"),
                F(DiagnosticSeverity.Warning, "warn", "ssd-replace"), F(DiagnosticSeverity.Unknown, "unknown"),
            ],
        };
        var snapshot = new SystemSnapshot
        {
            MemoryModules = [new MemoryModuleInfo { CapacityBytes = 4 * GiB }],
            Storage = [new StorageInfo { Model = "WDC WD10EZEX", MediaType = "HDD" }],
            Bios = new BiosInfo { ReleaseDate = "20150101000000.000000+000", SecureBootEnabled = false },
        };

        var items = new PrescriptionEngine().Generate(report, snapshot).Items;

        // Ties keep no fixed order (List.Sort is unstable), so the order is checked on the sort keys.
        Assert.Equal(["crit", "error", "warn"], items.Take(3).Select(p => p.Title));
        Assert.Equal(
        [
            (PrescriptionUrgency.Strong, DiagnosticSeverity.Critical), (PrescriptionUrgency.Strong, DiagnosticSeverity.Error),
            (PrescriptionUrgency.Recommended, DiagnosticSeverity.Warning), (PrescriptionUrgency.Recommended, DiagnosticSeverity.Unknown),
            (PrescriptionUrgency.Recommended, DiagnosticSeverity.Unknown), (PrescriptionUrgency.Optional, DiagnosticSeverity.Unknown),
            (PrescriptionUrgency.Optional, DiagnosticSeverity.Unknown), (PrescriptionUrgency.Optional, DiagnosticSeverity.Unknown),
            (PrescriptionUrgency.Optional, DiagnosticSeverity.Unknown),
        ], items.Select(p => (p.Urgency, p.SourceSeverity)));
        Assert.Equal(
            ["crit", "error", "rx.bios_old.title", "rx.hdd_system.title", "rx.ram_low.title", "rx.ram_single.title", "rx.secureboot_off.title", "unknown", "warn"],
            items.Select(p => p.Title).Order(StringComparer.Ordinal));
        Assert.Equal("ram-upgrade", items.Single(p => p.Title == "rx.ram_low.title").RecommendedProduct?.Anchor);
        Assert.Equal("battery-replace", items[0].RecommendedProduct?.Anchor);
        Assert.Equal("ssd-replace", items[2].RecommendedProduct?.Anchor);
        Assert.Null(items[1].RecommendedProduct);
    }

    [Theory]
    [InlineData("13th Gen Intel(R) Core(TM) i9-13900K", "NVIDIA GeForce RTX 4090", 32, 24, CompatibilityVerdict.Excellent)]
    [InlineData("12th Gen Intel(R) Core(TM) i5-12400F", "NVIDIA GeForce RTX 3060", 16, 12, CompatibilityVerdict.Recommended)]
    [InlineData("AMD Ryzen 5 3600 6-Core Processor", "NVIDIA GeForce GTX 1660 Ti", 16, 6, CompatibilityVerdict.Minimum)]
    [InlineData("Intel(R) Celeron(R) N4020 CPU @ 1.10GHz", "Intel(R) UHD Graphics 600", 4, 1, CompatibilityVerdict.MinimumNotMet)]
    public void Game_check_grades_machines_against_a_title(string cpu, string gpu, int ramGb, int vramGb, CompatibilityVerdict expected)
    {
        var s = new SystemSnapshot
        {
            Cpus = [new CpuInfo { Name = cpu, NumberOfCores = 2, MaxClockSpeedMhz = 1100 }],
            Gpus = [new GpuInfo { Name = gpu, AdapterRamBytes = (ulong)vramGb * GiB }],
            MemoryModules = [new MemoryModuleInfo { CapacityBytes = (ulong)ramGb * GiB }],
            Storage = [new StorageInfo { SizeBytes = (ramGb > 4 ? 1000UL : 64UL) * GiB }],
        };

        var r = new GameCompatibilityChecker().CheckOne(s, GameDatabase.Titles.Single(t => t.Name == "Cyberpunk 2077"));

        Assert.Equal(expected, r.Verdict);
        // Reasons list only minimum misses: CPU, GPU, RAM, VRAM and storage for the weak machine.
        Assert.Equal(expected == CompatibilityVerdict.MinimumNotMet ? 5 : 0, r.Reasons.Length);
    }

    [Fact]
    public void Cpu_estimate_uses_the_name_table_then_cores_and_clock()
    {
        static int E(string name, uint cores, uint mhz) => CpuTierEstimator.Estimate([new CpuInfo { Name = name, NumberOfCores = cores, MaxClockSpeedMhz = mhz }]);

        Assert.InRange(E("AMD Ryzen 7 5800X 8-Core Processor", 1, 100), 20_000, 35_000);
        Assert.InRange(E("Intel(R) Core(TM) i5-6500 CPU @ 3.20GHz", 64, 5000), 4_000, 7_000);
        Assert.Equal(15_600, E("Zhaoxin KX-U6780A", 8, 3000));
        Assert.True(CpuTierEstimator.Estimate([]) < GameDatabase.Titles.Min(t => t.Minimum.CpuPassmarkScoreApprox));
    }

    [Fact]
    public async Task Process_capture_finds_this_process()
    {
        var snap = await new ProcessMonitor().CaptureAsync(topN: int.MaxValue, sampleIntervalMs: 100);

        var me = Assert.Single(snap.Top, r => r.Pid == Environment.ProcessId);
        Assert.True(me.WorkingSetBytes > 0 && me.ThreadCount > 0);
        Assert.True(snap.TotalProcessCount >= snap.Top.Count);
    }
}

[Collection("Process-wide")]
public sealed class DiagnoseProcessWideTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("mitezo-tools-").FullName;
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        Computer.AttachedHardware.Clear();
        Directory.Delete(_dir, true);
    }

    /// <summary>Puts a shell script named like a Windows tool first on PATH; it logs its arguments as [a][b].</summary>
    private void FakeTool(string name, string body)
    {
        var file = Path.Combine(_dir, name);
        File.WriteAllText(file, "#!/bin/sh\nfor a in \"$@\"; do printf '[%s]' \"$a\"; done >> \"$(dirname \"$0\")/calls.log\"; echo >> \"$(dirname \"$0\")/calls.log\"\n" + body);
        File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", _dir + Path.PathSeparator + _path);
    }

    private string Calls => File.ReadAllText(Path.Combine(_dir, "calls.log"));

    private static (StressTestOrchestrator, HardwareMonitor) PluggedInCpu()
    {
        Computer.AttachedHardware.Add(new StandInHardware("Test CPU", HardwareType.Cpu)
        {
            SensorList =
            {
                new StandInSensor("/cpu/0/temperature/0", "CPU Package", SensorType.Temperature) { Value = 72 },
                new StandInSensor("/cpu/0/load/0", "CPU Total", SensorType.Load) { Value = 100 },
                new StandInSensor("/cpu/0/clock/1", "Core #1", SensorType.Clock) { Value = 4200 },
            },
        });
        var monitor = new HardwareMonitor();
        monitor.Start();
        return (new StressTestOrchestrator(monitor), monitor);
    }

    [Fact]
    public async Task Stress_run_samples_the_plugged_in_cpu_and_gives_a_verdict()
    {
        var (stress, monitor) = PluggedInCpu();
        using var _ = monitor;
        var seen = new List<StressSample>();

        var r = await stress.RunCpuAsync(TimeSpan.FromSeconds(2), new SyncProgress(seen));

        Assert.False(r.Aborted);
        // The burn workers hold every pool thread, so the 1 Hz sampler may run late: count only that samples came.
        Assert.NotEmpty(r.Samples);
        Assert.Equal(r.Samples.Count, seen.Count);
        Assert.Equal((72d, 4200d, 100d), (r.PeakTempC, r.MaxClockMhz, r.Samples[0].CpuLoadPercent));
        Assert.StartsWith("Stable operation", r.Verdict);
    }

    [Fact]
    public async Task Stress_run_cancelled_gives_an_aborted_result()
    {
        var (stress, monitor) = PluggedInCpu();
        using var _ = monitor;
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));

        var r = await stress.RunCpuAsync(TimeSpan.FromSeconds(30), ct: cts.Token);

        Assert.True(r.Aborted);
        Assert.Equal("Cancelled by user", r.Verdict);
        Assert.True(r.ActualDuration < TimeSpan.FromSeconds(10));
    }

    private sealed class SyncProgress(List<StressSample> sink) : IProgress<StressSample>
    {
        public void Report(StressSample value) => sink.Add(value);
    }

    [Fact]
    public async Task Sleep_report_parses_powercfg_and_fixes_call_it()
    {
        FakeTool("powercfg", """
            case "$1" in
            /a) printf 'The following sleep states are available on this system:\r\n    Standby (S0 Low Power Idle) Network Connected\r\n    Hibernate\r\n    Fast Startup\r\n\r\n'
                printf 'The following sleep states are not available on this system:\r\n    Standby (S1)\r\n        The system firmware does not support this standby state.\r\n        This standby state is disabled when S0 low power idle is supported.\r\n\r\n'
                printf '    Standby (S3)\r\n        The system firmware does not support this standby state.\r\n\r\n    Hybrid Sleep\r\n        Standby (S3) is not available.\r\n' ;;
            /waketimers) printf '%s\n' 'Timer set by [SERVICE] \Device\HarddiskVolume3\Windows\System32\svchost.exe (SystemEventsBroker) expires at 3:02:21 AM on 1/2/2025.' \
                "  Reason: Windows will execute 'NT TASK\Microsoft\Windows\UpdateOrchestrator\Reboot' scheduled task that requested waking the computer." ;;
            /devicequery) printf 'HID Keyboard Device\r\nIntel(R) Ethernet Connection (7) I219-V\r\n\r\n' ;;
            /lastwake) printf 'Wake History Count - 1\nWake History [0]\n  Wake Source Count - 1\n  Wake Source [0]\n    Type: Device\n    Instance Path: PCI\\VEN_8086&DEV_15BC\n    Friendly Name: Intel(R) Ethernet Connection (7) I219-V\n    Description: Intel Ethernet\n' ;;
            /sleepstudy) echo '<html/>' > "$3" ;;
            /devicedisablewake) [ "$2" = "Broken Device" ] && { echo 'Invalid device name.' >&2; exit 1; } ;;
            esac
            exit 0
            """);
        var tool = new SleepTroubleshooter();

        var r = await tool.CollectAsync(includeSleepStudy: true);

        Assert.Equal(["Standby (S0 Low Power Idle) Network Connected", "Hibernate", "Fast Startup"], r.AvailableSleepStates);
        Assert.Equal(["Standby (S1)", "Standby (S3)", "Hybrid Sleep"], r.UnavailableSleepStates);
        Assert.Equal((true, false, true), (r.UsesModernStandby, r.SupportsS3, r.HibernateEnabled));
        var timer = Assert.Single(r.WakeTimers).Description;
        Assert.Contains("(SystemEventsBroker)", timer);
        Assert.Contains(@"UpdateOrchestrator\Reboot", timer);
        Assert.Equal(["HID Keyboard Device", "Intel(R) Ethernet Connection (7) I219-V"], r.WakeArmedDevices.Select(d => d.Name));
        Assert.Equal("Intel(R) Ethernet Connection (7) I219-V", r.LastWakeSource);
        Assert.True(File.Exists(r.SleepStudyReportPath));
        File.Delete(r.SleepStudyReportPath!);
        Assert.DoesNotContain("powercfg", r.RawError ?? "");
        Assert.Equal(
            [(SleepFixKind.DisableWakeTimers, null), (SleepFixKind.DisarmWakeDevice, "HID Keyboard Device"), (SleepFixKind.DisarmWakeDevice, "Intel(R) Ethernet Connection (7) I219-V")],
            r.RecommendedFixes.Select(f => (f.Kind, f.DeviceName)));
        Assert.Contains(r.Findings, f => f.Severity == DiagnosticSeverity.Warning && f.Title == "diag.sleep.wake_timers.title");
        Assert.All(r.Findings, f => Assert.Equal(DiagnosticCategory.PowerEvent, f.Category));

        Assert.True((await tool.ApplyFixAsync(r.RecommendedFixes[0])).Success);
        Assert.True((await tool.ApplyFixAsync(r.RecommendedFixes[1])).Success);
        Assert.False((await tool.ApplyFixAsync(new SleepFix(SleepFixKind.DisarmWakeDevice, "t", "e", DiagnosticSeverity.Info, "Broken Device"))).Success);
        Assert.Contains("[/setacvalueindex][SCHEME_CURRENT][SUB_SLEEP][RTCWAKE][0]", Calls);
        Assert.Contains("[/setdcvalueindex][SCHEME_CURRENT][SUB_SLEEP][RTCWAKE][0]", Calls);
        Assert.Contains("[/devicedisablewake][HID Keyboard Device]", Calls);
    }

    [Theory]
    // pnputil's 3010 (reboot required) cannot be faked here: a Unix exit code keeps only 8 bits.
    [InlineData(0, true)]
    [InlineData(5, false)]
    public async Task Driver_backup_and_restore_run_pnputil_and_judge_its_exit_code(int exitCode, bool success)
    {
        FakeTool("pnputil", $"echo 'Exporting driver package'; echo 'warning: x' >&2; exit {exitCode}\n");
        var svc = new DriverBackupService();

        var backup = await svc.BackupAsync("/backup dir");
        var restore = await svc.RestoreAsync("/backup dir");

        Assert.Equal((success, success), (backup.Success, restore.Success));
        Assert.Contains("Exporting driver package", backup.Output);
        Assert.Contains("warning: x", backup.Output);
        Assert.Contains("[/export-driver][*][/backup dir]", Calls);
        Assert.Contains("[/add-driver][/backup dir/*.inf][/subdirs][/install]", Calls);
    }

    [Fact]
    public async Task Missing_tools_give_errors_not_exceptions()
    {
        Environment.SetEnvironmentVariable("PATH", _dir);

        var sleep = await new SleepTroubleshooter().CollectAsync(includeSleepStudy: false);
        var backup = await new DriverBackupService().BackupAsync(_dir);

        Assert.Contains("powercfg /a", sleep.RawError);
        Assert.Empty(sleep.AvailableSleepStates);
        Assert.DoesNotContain(sleep.Findings, f => f.Severity == DiagnosticSeverity.Ok);
        Assert.False(backup.Success);
        Assert.NotEmpty(backup.Output);
    }
}
