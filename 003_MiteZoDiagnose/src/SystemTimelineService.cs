using System.Runtime.Versioning;

namespace MiteZo.Diagnose;

public enum TimelineEventKind { BootStart, Shutdown, UnexpectedReboot, UpdateInstalled, DriverCrash, ServiceCrash, BsodCrash }

public sealed record TimelineEvent(DateTime Timestamp, TimelineEventKind Kind, string Title, string Detail);

[SupportedOSPlatform("windows")]
public static class SystemTimelineService
{
    public static Task<IReadOnlyList<TimelineEvent>> CollectAsync(CancellationToken ct = default) => throw new NotImplementedException();
}
