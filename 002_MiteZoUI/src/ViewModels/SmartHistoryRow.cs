/*
 * Presents one stored SMART history entry as formatted text cells for a history row, formatting
 * the wrapped entry again on every property read.
 */
using MiteZo.Core.Models;
using MiteZo.Core.Util;

namespace MiteZo.UI.ViewModels;

public sealed class SmartHistoryRow
{
    private readonly SmartHistoryEntry _e;
    public SmartHistoryRow(SmartHistoryEntry e) => _e = e;

    /// <summary>
    /// The UTC timestamp is converted to local time first, e.g. 12:30 UTC at UTC+2 shows as 14:30.
    /// </summary>
    public string Date       => _e.RecordedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
    public string Status     => _e.Status switch {
        Core.Models.DiskHealthStatus.Good    => MiteZo.UI.Services.Localization.Instance["disk.status_good"],
        Core.Models.DiskHealthStatus.Caution => MiteZo.UI.Services.Localization.Instance["disk.status_caution"],
        Core.Models.DiskHealthStatus.Bad     => MiteZo.UI.Services.Localization.Instance["disk.status_bad"],
        _                                    => MiteZo.UI.Services.Localization.Instance["disk.status_unknown"],
    };
    /// <summary>
    /// Missing values show "—"; temperature has no decimals, while power-on hours and reallocated
    /// sectors use N0 grouping.
    /// </summary>
    public string Temp       => _e.TemperatureC == null ? "—" : $"{_e.TemperatureC:F0} °C";
    public string Life       => _e.HealthPercent == null ? "—" : $"{_e.HealthPercent} %";
    public string Written    => _e.DataWrittenBytes == null ? "—" : ByteFormat.Human(_e.DataWrittenBytes.Value);
    public string PowerOn    => _e.PowerOnHours == null ? "—" : $"{_e.PowerOnHours:N0} h";
    public string Realloc    => _e.ReallocatedSectors == null ? "—" : _e.ReallocatedSectors.Value.ToString("N0");
}
