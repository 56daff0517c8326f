/*
 * Defines hardware and sensor categories and a record for one sensor reading, plus extension
 * methods that turn a sensor category into a unit symbol or a display string. The record's
 * FormattedValue and Unit properties pass their work to these extensions. Format uses a fixed
 * number of decimal places for each listed kind. Other kinds fall back to two decimals followed by
 * Unit.
 */
namespace MiteZo.Core.Models;

public enum HardwareKind
{
    GenericMotherboard,
    Embedded,
    Alarms,
    Manual,
    Remote,
    Unknown,
    Cpu,
    GpuNvidia,
    GpuAmd,
    GpuIntel,
    Storage,
}

public enum SensorKind
{
    Voltage,
    Current,
    Power,
    Clock,
    Temperature,
    Load,
    Frequency,
    Fan,
    Flow,
    Control,
    Level,
    Factor,
    Data,
    SmallData,
    Throughput,
    TimeSpan,
    Energy,
    Noise,
    Conductivity,
    Humidity,
    Unknown,
}

public static class SensorKindExtensions
{
    /// <summary>
    /// Factor and Unknown both give an empty string. Factor is mapped explicitly, and Unknown
    /// reaches the discard arm.
    /// </summary>
    public static string Unit(this SensorKind kind) => kind switch
    {
        SensorKind.Voltage      => "V",
        SensorKind.Current      => "A",
        SensorKind.Power        => "W",
        SensorKind.Clock        => "MHz",
        SensorKind.Temperature  => "°C",
        SensorKind.Load         => "%",
        SensorKind.Frequency    => "Hz",
        SensorKind.Fan          => "RPM",
        SensorKind.Flow         => "L/h",
        SensorKind.Control      => "%",
        SensorKind.Level        => "%",
        SensorKind.Factor       => "",
        SensorKind.Data         => "GB",
        SensorKind.SmallData    => "MB",
        SensorKind.Throughput   => "MB/s",
        SensorKind.TimeSpan     => "s",
        SensorKind.Energy       => "Wh",
        SensorKind.Noise        => "dB",
        SensorKind.Conductivity => "µS/cm",
        SensorKind.Humidity     => "%",
        _                       => string.Empty,
    };

    /// <summary>
    /// Interpolation formats numbers with the current culture. Worked cases: Voltage 1.2 gives
    /// "1.200 V", and Load 57.6 gives "58%" with no space. Frequency 50 falls back to "50.00 Hz".
    /// Factor 1.5 gives "1.50 " with a trailing space, because its unit is empty.
    /// </summary>
    public static string Format(this SensorKind kind, double value) => kind switch
    {
        SensorKind.Voltage     => $"{value:F3} V",
        SensorKind.Current     => $"{value:F2} A",
        SensorKind.Power       => $"{value:F1} W",
        SensorKind.Clock       => $"{value:F0} MHz",
        SensorKind.Temperature => $"{value:F1} °C",
        SensorKind.Load        => $"{value:F0}%",
        SensorKind.Fan         => $"{value:F0} RPM",
        SensorKind.Throughput  => $"{value:F1} MB/s",
        SensorKind.Data        => $"{value:F2} GB",
        SensorKind.SmallData   => $"{value:F1} MB",
        SensorKind.Energy      => $"{value:F2} Wh",
        SensorKind.Control     => $"{value:F0}%",
        SensorKind.Level       => $"{value:F0}%",
        _                      => $"{value:F2} {kind.Unit()}",
    };
}

public sealed record SensorReading(
    string Identifier,
    string Name,
    string HardwareName,
    HardwareKind HardwareKind,
    SensorKind Kind,
    double? Value,
    double? Min,
    double? Max,
    DateTime TimestampUtc)
{
    /// <summary>
    /// A missing value shows as a dash instead of going through Format; Min and Max get no
    /// formatted form here.
    /// </summary>
    public string FormattedValue
        => Value.HasValue ? Kind.Format(Value.Value) : "—";

    public string Unit
        => Kind.Unit();
}
