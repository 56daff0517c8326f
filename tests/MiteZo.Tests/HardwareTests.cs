using System.Buffers.Binary;
using LibreHardwareMonitor.Hardware;
using MiteZo.Core.Models;
using MiteZo.Hardware;

namespace MiteZo.Tests;

[Collection("Process-wide")]
public sealed class HardwareSensorTests : IDisposable
{
    public void Dispose() => Computer.AttachedHardware.Clear();

    [Fact]
    public void Read_MapsEveryNodeAndTracksMinMax()
    {
        var temp = new StandInSensor("/cpu/0/temperature/0", "CPU Package", SensorType.Temperature) { Value = 50 };
        var load = new StandInSensor("/cpu/0/load/0", "CPU Total", SensorType.Load) { Value = 20 };
        var clock = new StandInSensor("/cpu/0/clock/1", "Core #1", SensorType.Clock) { Value = 4000 };
        var cpu = new StandInHardware("Test CPU", HardwareType.Cpu) { SensorList = { temp, load } };
        var core = new StandInHardware("CCD 1", HardwareType.Cpu) { SensorList = { clock } };
        cpu.SubHardwareList.Add(core);
        var driveTemp = new StandInSensor("/nvme/0/temperature/0", "Temperature", SensorType.Temperature) { Value = 35 };
        Computer.AttachedHardware.AddRange([cpu, new StandInHardware("Test SSD", HardwareType.Storage) { SensorList = { driveTemp } }]);

        using var monitor = new HardwareMonitor();
        monitor.Read();
        temp.Value = 70; clock.Value = 3000; driveTemp.Value = 40;
        var readings = monitor.Read().ToDictionary(r => r.Identifier);

        Assert.Equal(4, readings.Count);
        var t = readings["/cpu/0/temperature/0"];
        Assert.Equal(("Test CPU", HardwareKind.Cpu, SensorKind.Temperature), (t.HardwareName, t.HardwareKind, t.Kind));
        Assert.Equal((70d, 50d, 70d), (t.Value, t.Min, t.Max));
        Assert.Equal(SensorKind.Load, readings["/cpu/0/load/0"].Kind);
        var c = readings["/cpu/0/clock/1"];
        Assert.Equal(("CCD 1", HardwareKind.Cpu, SensorKind.Clock), (c.HardwareName, c.HardwareKind, c.Kind));
        Assert.Equal((3000d, 3000d, 4000d), (c.Value, c.Min, c.Max));
        var d = readings["/nvme/0/temperature/0"];
        Assert.Equal((HardwareKind.Storage, 40d, 35d), (d.HardwareKind, d.Value, d.Min));
    }

    [Theory]
    [InlineData(40f, 7f, 0f, 0f, 0f, DiskHealthStatus.Good)]
    [InlineData(40f, 7f, 1f, 0f, 0f, DiskHealthStatus.Bad)]
    [InlineData(40f, 7f, null, null, 2f, DiskHealthStatus.Bad)]
    [InlineData(40f, 7f, 0f, 3f, 0f, DiskHealthStatus.Caution)]
    [InlineData(40f, 95f, 0f, 0f, 0f, DiskHealthStatus.Bad)]
    [InlineData(40f, 75f, 0f, 0f, 0f, DiskHealthStatus.Caution)]
    [InlineData(65f, 7f, 0f, 0f, 0f, DiskHealthStatus.Caution)]
    [InlineData(null, null, null, null, null, DiskHealthStatus.Unknown)]
    public void SmartReader_ReadsHealthAndStatus(float? temp, float? used, float? realloc, float? pending, float? uncorr, DiskHealthStatus expected)
    {
        StandInSensor S(string name, SensorType type, float? v) => new($"/nvme/0/{name}", name, type) { Value = v };
        Computer.AttachedHardware.Add(new StandInHardware("Test SSD", HardwareType.Storage)
        {
            SensorList =
            {
                S("Temperature", SensorType.Temperature, temp), S("Percentage Used", SensorType.Level, used),
                S("Power On Hours", SensorType.SmallData, 1234), S("Data Written", SensorType.Data, 2),
                S("Reallocated Sectors", SensorType.SmallData, realloc), S("Pending Sector Count", SensorType.SmallData, pending),
                S("Uncorrectable Errors", SensorType.SmallData, uncorr),
            },
        });

        using var reader = new SmartReader();
        var drive = Assert.Single(reader.ReadAll());

        var h = drive.Health;
        Assert.Equal("Test SSD", drive.DriveName);
        Assert.Equal(expected, h.Status);
        Assert.Equal(used is null ? null : 100 - (int)used, h.HealthPercent);
        Assert.Equal(temp, h.TemperatureC);
        Assert.Equal((1234u, 2UL << 30), (h.PowerOnHours, h.DataWrittenBytes));
        Assert.Equal(((uint?)realloc, (uint?)pending, (uint?)uncorr), (h.ReallocatedSectors, h.PendingSectors, h.UncorrectableErrors));
    }
}

public sealed class HardwareParsingTests
{
    [Theory]
    [InlineData((ushort)318, 44.85f)]
    [InlineData((ushort)0, null)]
    public void ParsesHealthLog(ushort kelvin, float? expectedC)
    {
        var b = new byte[512];
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(1), kelvin);
        b[5] = 7;
        BinaryPrimitives.WriteUInt64LittleEndian(b.AsSpan(32), 1_000);
        b[40] = 0xFF; // high half of the 128-bit counter
        BinaryPrimitives.WriteUInt64LittleEndian(b.AsSpan(48), 2_000);
        BinaryPrimitives.WriteUInt64LittleEndian(b.AsSpan(112), 42);
        BinaryPrimitives.WriteUInt64LittleEndian(b.AsSpan(128), 9_000);

        var log = NvmeSmartReader.ParseHealthLog(b)!;

        Assert.Equal(expectedC is null, log.TemperatureC is null);
        if (expectedC is { } c) Assert.Equal(c, log.TemperatureC!.Value, 0.01f);
        Assert.Equal((7, 1_000UL, 2_000UL, 42UL, 9_000UL),
            (log.PercentageUsed, log.DataUnitsRead, log.DataUnitsWritten, log.PowerCycles, log.PowerOnHours));
    }

    [Theory]
    [InlineData(8192u, true)]
    [InlineData(0u, false)]
    public void ParsesIdentifyController(uint hmpre, bool hmb)
    {
        var b = new byte[4096];
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(272), hmpre);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(276), 4096);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(336), 8);

        var id = NvmeSmartReader.ParseIdentifyController(b)!;

        Assert.True(id.Success);
        Assert.Equal((hmb, hmb, 4096u, 8u), (id.HmbSupported, id.LikelyDramLess, id.HmbMinSize4K, id.HmbMaxDescriptors));
    }

    [Fact]
    public void ShortBuffersGiveNull()
    {
        Assert.Null(NvmeSmartReader.ParseHealthLog(new byte[511]));
        Assert.Null(NvmeSmartReader.ParseIdentifyController(new byte[4095]));
    }

    [Fact]
    public void Hwid_StableForSameHardware_ChangesWithDiskSerial()
    {
        SystemSnapshot Snap(string serial2, string mac, DateTime at, bool reversed)
        {
            List<StorageInfo> disks = [new() { SerialNumber = "S1" }, new() { SerialNumber = serial2 }];
            if (reversed) disks.Reverse();
            return new SystemSnapshot
            {
                CapturedAtUtc = at,
                Motherboard = new() { Manufacturer = "ACME", Product = "B650", SerialNumber = "MB1" },
                Cpus = [new() { Name = "Test CPU", ProcessorId = "ABC" }],
                Storage = disks,
                Network = [new() { MacAddress = mac }],
            };
        }

        var a = HwidService.Compute(Snap("S2", "00-11", DateTime.UnixEpoch, false));
        var b = HwidService.Compute(Snap("S2", "22-33", DateTime.UtcNow, true));
        var c = HwidService.Compute(Snap("S3", "00-11", DateTime.UnixEpoch, false));

        Assert.Equal(a, b);
        Assert.NotEqual(a.FullHashHex, c.FullHashHex);
        Assert.Matches("^[0-9a-f]{64}$", a.FullHashHex);
        Assert.Equal($"{a.FullHashHex[..4]}-{a.FullHashHex[4..8]}-{a.FullHashHex[8..12]}".ToUpperInvariant(), a.ShortFingerprint);
    }
}
