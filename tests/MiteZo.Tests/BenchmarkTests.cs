using MiteZo.Benchmark.Cpu;
using MiteZo.Benchmark.Memory;
using MiteZo.Benchmark.Storage;
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;

namespace MiteZo.Tests;

public class BenchmarkTests
{
    [Theory]
    [InlineData(false, BenchmarkKind.SingleCpu)]
    [InlineData(true, BenchmarkKind.MultiCpu)]
    public async Task CpuPrimes_CountsPrimesUpToTheBound(bool multi, BenchmarkKind kind)
    {
        var r = await new CpuPrimeBenchmark(multi, 100_000).RunAsync();

        Assert.Equal(kind, r.Kind);
        Assert.Equal("ops/sec", r.Unit);
        Assert.Equal("primes<=100000: 9592", r.Notes);
        Assert.True(r.Score > 0);
    }

    public static TheoryData<IBenchmark, BenchmarkKind, string> CpuAndMemory => new()
    {
        { new MemoryBandwidthBenchmark(16, 2), BenchmarkKind.MemoryBandwidth, "GB/s" },
        { new AesEncryptionBenchmark(64 * 1024, 8), BenchmarkKind.CpuAes, "MB/s" },
        { new CompressionBenchmark(1024 * 1024, multiThread: false), BenchmarkKind.CpuCompressSt, "MB/s" },
        { new CompressionBenchmark(1024 * 1024, multiThread: true), BenchmarkKind.CpuCompressMt, "MB/s" },
    };

    [Theory]
    [MemberData(nameof(CpuAndMemory))]
    public async Task Throughput_GivesPositiveScoreInItsUnit(IBenchmark bench, BenchmarkKind kind, string unit)
    {
        var r = await bench.RunAsync();

        Assert.Equal(kind, r.Kind);
        Assert.Equal(unit, r.Unit);
        Assert.True(r.Score > 0);
    }

    [Theory]
    [InlineData(DiskAccessPattern.SequentialWrite, BenchmarkKind.DiskSeqWrite, "MB/s")]
    [InlineData(DiskAccessPattern.SequentialRead, BenchmarkKind.DiskSeqRead, "MB/s")]
    [InlineData(DiskAccessPattern.RandomWrite4K, BenchmarkKind.DiskRandomWrite4K, "IOPS")]
    [InlineData(DiskAccessPattern.RandomRead4K, BenchmarkKind.DiskRandomRead4K, "IOPS")]
    public async Task Disk_ScoresAndRemovesItsTempFile(DiskAccessPattern pattern, BenchmarkKind kind, string unit)
    {
        var dir = Directory.CreateTempSubdirectory("mitezo-disk").FullName;
        try
        {
            var r = await new DiskBenchmark(pattern, dir, 1024 * 1024).RunAsync();

            Assert.Equal(kind, r.Kind);
            Assert.Equal(unit, r.Unit);
            Assert.True(r.Score > 0);
            if (unit == "IOPS") Assert.True(r.LatencyP99Ms >= r.LatencyP50Ms);
            Assert.Empty(Directory.GetFiles(dir));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task MemoryIntegrity_PassesOnSixteenMegabytes()
    {
        var r = await new MemoryIntegrityTest(16, 1).RunAsync();

        Assert.True(r.Passed);
        Assert.Equal(0, r.ErrorCount);
        Assert.Equal(16L * 1024 * 1024, r.BytesTested);
    }

    [Fact]
    public async Task MemoryIntegrity_AllocatesTwoGigabytes_AndRunsUntilCancelled()
    {
        using var cts = new CancellationTokenSource();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new MemoryIntegrityTest(2048, 1).RunAsync(new CancelOnReport(cts), cts.Token));
    }

    private sealed class CancelOnReport(CancellationTokenSource cts) : IProgress<double>
    {
        public void Report(double value) => cts.Cancel();
    }

    [Fact]
    public async Task CancelledRun_Throws()
    {
        using var cts = new CancellationTokenSource();
        cts.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new CpuPrimeBenchmark(true, 10_000_000).RunAsync(null, cts.Token));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new MemoryIntegrityTest(16, 1).RunAsync(null, cts.Token));
    }
}
