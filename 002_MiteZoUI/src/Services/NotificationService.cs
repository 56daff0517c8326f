using Microsoft.Toolkit.Uwp.Notifications;

namespace MiteZo.UI.Services;

/// <summary>
/// Wraps <see cref="ToastContentBuilder"/> with a simple dedup gate:
/// the same warning condition will not fire more than once per cooldown window.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class NotificationService
{
    public bool Enabled { get; set; } = true;

    private readonly TimeSpan _minInterval = TimeSpan.FromMinutes(5);
    private readonly Dictionary<string, DateTime> _lastShown = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public void Show(string title, string body, string dedupeKey, NotificationLevel level = NotificationLevel.Info)
    {
        // While disabled, nothing is recorded, so re-enabling lets the first call per key through.
        if (!Enabled) return;

        lock (_gate)
        {
            // A key shown at 10:00:00 is blocked until 10:05:00; a second call at 10:04:59 returns
            // silently without refreshing the timestamp.
            if (_lastShown.TryGetValue(dedupeKey, out var last)
                && DateTime.UtcNow - last < _minInterval)
                return;
            // The timestamp is recorded before the toast is built, so a failed or unsupported
            // toast still counts and suppresses the same key for five minutes.
            _lastShown[dedupeKey] = DateTime.UtcNow;
        }

        try
        {
            new ToastContentBuilder()
                .AddText($"MiteZo · {LevelTag(level)}")
                .AddText(title)
                .AddText(body)
                .Show();
        }
        catch { /* Toast not supported on this Windows build */ }
    }

    private static string LevelTag(NotificationLevel l) => l switch
    {
        NotificationLevel.Critical => "Critical",
        NotificationLevel.Warning => "Warning",
        _ => "Notice"
    };
}
