using System.Diagnostics.Eventing.Reader;
using System.Runtime.Versioning;
using MiteZo.Core.Util;

namespace MiteZo.Diagnose;

public enum TimelineEventKind { BootStart, Shutdown, UnexpectedReboot, UpdateInstalled, DriverCrash, ServiceCrash, BsodCrash }

public sealed record TimelineEvent(DateTime Timestamp, TimelineEventKind Kind, string Title, string Detail);

/// <summary>
/// Boots, shutdowns, unexpected reboots, installed updates, display driver resets, service crashes
/// and bug checks from the System log of the last 30 days, newest first.
/// </summary>
[SupportedOSPlatform("windows")]
public static class SystemTimelineService
{
    private const int LookbackDays = 30;
    private const int MaxEvents = 2000;

    public static Task<IReadOnlyList<TimelineEvent>> CollectAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        // The IDs are filtered here; Map then checks the provider, since IDs like 12 or 41 are
        // shared by many providers.
        var records = SystemLog.Read(
            "*[System[(EventID=6005 or EventID=6006 or EventID=6008 or EventID=12 or EventID=1074 or EventID=41 or EventID=19 or EventID=4101 or EventID=7031 or EventID=7034 or EventID=1001)]]",
            DateTime.Now.AddDays(-LookbackDays), MaxEvents,
            ev => (Time: ev.TimeCreated!.Value, Kind: Map(ev.ProviderName, ev.Id), Detail: Describe(ev)),
            ct);

        // One boot is logged twice (Kernel-General 12 and EventLog 6005), as are a shutdown and an
        // unexpected reboot; of those kinds only the earliest within 5 minutes is kept. Every other
        // event is one occurrence and keeps its row.
        var kept = new List<TimelineEvent>();
        foreach (var r in records.Where(r => r.Kind is not null).OrderBy(r => r.Time))
        {
            var kind = r.Kind!.Value;
            if (kind is TimelineEventKind.BootStart or TimelineEventKind.Shutdown or TimelineEventKind.UnexpectedReboot
                && kept.Any(k => k.Kind == kind && (r.Time - k.Timestamp).TotalMinutes < 5)) continue;
            kept.Add(new TimelineEvent(r.Time, kind, Title(kind), r.Detail));
        }
        kept.Reverse();
        return (IReadOnlyList<TimelineEvent>)kept;
    }, ct);

    private static TimelineEventKind? Map(string? provider, int id) => (provider, id) switch
    {
        ("EventLog", 6005) or ("Microsoft-Windows-Kernel-General", 12) => TimelineEventKind.BootStart,
        ("EventLog", 6006) or ("User32", 1074) => TimelineEventKind.Shutdown,
        ("EventLog", 6008) or ("Microsoft-Windows-Kernel-Power", 41) => TimelineEventKind.UnexpectedReboot,
        ("Microsoft-Windows-WindowsUpdateClient", 19) => TimelineEventKind.UpdateInstalled,
        ("Display", 4101) => TimelineEventKind.DriverCrash,
        ("Service Control Manager", 7031 or 7034) => TimelineEventKind.ServiceCrash,
        ("Microsoft-Windows-WER-SystemErrorReporting" or "BugCheck", 1001) => TimelineEventKind.BsodCrash,
        _ => null,
    };

    private static string Title(TimelineEventKind kind) => kind switch
    {
        TimelineEventKind.BootStart => Strings.T("diag.timeline.boot"),
        TimelineEventKind.Shutdown => Strings.T("diag.timeline.shutdown"),
        TimelineEventKind.UnexpectedReboot => Strings.T("diag.timeline.unexpected_reboot"),
        TimelineEventKind.UpdateInstalled => Strings.T("diag.timeline.update"),
        TimelineEventKind.DriverCrash => Strings.T("diag.timeline.driver_crash"),
        TimelineEventKind.ServiceCrash => Strings.T("diag.timeline.service_crash"),
        _ => Strings.T("diag.timeline.bsod"),
    };

    /// <summary>The first line of the event's message, or its source and ID when it has none.</summary>
    private static string Describe(EventRecord ev)
    {
        string? text = null;
        try { text = ev.FormatDescription(); } catch (EventLogException) { }
        var first = text?.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
        return first ?? $"{ev.ProviderName} ({ev.Id})";
    }
}
