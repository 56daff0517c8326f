/*
 * Timestamped CPU and disk readings, each nullable; disk temperature defaults to null.
 */
namespace MiteZo.Core.Models;

public sealed record StressSample(
    DateTime AtUtc,
    double ElapsedSeconds,
    double? CpuTempC,
    double? CpuLoadPercent,
    double? CpuClockMhz,
    double? CpuPackagePowerW,
    double? DiskTempC = null);
