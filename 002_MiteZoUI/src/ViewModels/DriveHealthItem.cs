/*
 * Turns one storage device's inventory and SMART data into display-ready text and flags for WPF
 * bindings. The public constructor copies and formats the fields of a StorageInfo once.
 * FromSmartOnly builds an entry that has only a name and SMART data, leaving the other text fields
 * as "—" or empty. Every SMART text is computed on read from Smart, so each assignment of Smart
 * (in a constructor, directly, or via WithSmart) raises change notifications for the whole derived
 * set through NotifyDerivedProperties. ReloadHistory replaces the history rows and the temperature
 * series the chart reads, and ToggleHistoryCommand flips ShowHistory.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiteZo.Core.Models;
using MiteZo.Core.Util;
using MiteZo.UI.Services;

namespace MiteZo.UI.ViewModels;

public sealed partial class DriveHealthItem : ObservableObject
{
    /// <summary>
    /// Raw size that feeds DramCacheSizeText; it stays 0 for SMART-only items, which then show just
    /// "DRAM".
    /// </summary>
    private readonly ulong _dramCacheSizeBytes;

    public string Model { get; }
    public string ModelShort { get; }
    public string Serial { get; }
    public string Interface { get; }
    public string MediaType { get; }
    public string Capacity { get; }
    public string DevicePath { get; }
    public string DriverName { get; }
    public string DriverService { get; }
    /// <summary>null = Tidak diketahui, true = DRAM, false = DRAM-less</summary>
    public bool? HasDramCache { get; }

    /// <summary>
    /// Both flags are false when HasDramCache is null, so neither badge shows for an unknown cache.
    /// </summary>
    public bool ShowDramLess => HasDramCache == false;
    public bool ShowDram     => HasDramCache == true;
    public string DramCacheSizeText
    {
        get
        {
            // Integer division truncates: 268435456 bytes gives "DRAM 256 MB", 1536 bytes gives
            // "DRAM 1 KB", and 0 gives plain "DRAM".
            if (_dramCacheSizeBytes >= 1024UL * 1024)
                return $"DRAM {_dramCacheSizeBytes / (1024UL * 1024)} MB";
            if (_dramCacheSizeBytes >= 1024)
                return $"DRAM {_dramCacheSizeBytes / 1024UL} KB";
            return _dramCacheSizeBytes > 0 ? $"DRAM {_dramCacheSizeBytes} B" : "DRAM";
        }
    }
    public IReadOnlyList<string> LogicalDrives { get; }

    public bool HasHistory => History.Count > 0;
    /// <summary>
    /// Rows keep the order ReloadHistory receives them in; HasHistory is computed from this
    /// collection, so it has to be re-raised by hand after a reload.
    /// </summary>
    public ObservableCollection<SmartHistoryRow> History { get; } = [];
    [ObservableProperty] private bool _showHistory;

    /// <summary>
    /// Holds temperatures only, oldest first; entries without a temperature are skipped, so the
    /// series can be shorter than History.
    /// </summary>
    public IReadOnlyList<double> TempSeries { get; private set; } = Array.Empty<double>();
    /// <summary>
    /// A line needs at least two points, so a single reading hides the chart.
    /// </summary>
    public bool HasChart => TempSeries.Count >= 2;

    public IRelayCommand ToggleHistoryCommand { get; }

    [ObservableProperty] private MiteZo.Core.Models.SmartHealth? _smart;

    // Derived — di-notifikasi saat Smart berubah
    public string StatusLabel => Smart?.Status switch
    {
        DiskHealthStatus.Good    => Localization.Instance["disk.status_good"],
        DiskHealthStatus.Caution => Localization.Instance["disk.status_caution"],
        DiskHealthStatus.Bad     => Localization.Instance["disk.status_bad"],
        _                        => Localization.Instance["disk.status_unknown"],
    };
    /// <summary>
    /// A new brush is created on each read, with a fixed colour per known status and a fourth
    /// colour when Smart is null or the status is anything else.
    /// </summary>
    public System.Windows.Media.Brush StatusBrush => Smart?.Status switch
    {
        DiskHealthStatus.Good    => new System.Windows.Media.SolidColorBrush(
                                        System.Windows.Media.Color.FromRgb(0x22, 0xC5, 0x5E)),
        DiskHealthStatus.Caution => new System.Windows.Media.SolidColorBrush(
                                        System.Windows.Media.Color.FromRgb(0xEA, 0xB3, 0x08)),
        DiskHealthStatus.Bad     => new System.Windows.Media.SolidColorBrush(
                                        System.Windows.Media.Color.FromRgb(0xEF, 0x44, 0x44)),
        _                        => new System.Windows.Media.SolidColorBrush(
                                        System.Windows.Media.Color.FromRgb(0x6B, 0x72, 0x80)),
    };
    public string LogicalDrivesText =>
        LogicalDrives.Count > 0 ? string.Join(", ", LogicalDrives) : "—";
    /// <summary>
    /// Each SMART text falls back to "—" when Smart is null or the field is missing; counts use N0
    /// grouping and byte totals go through ByteFormat.Human.
    /// </summary>
    public string TemperatureText => Smart?.TemperatureC == null ? "—" : $"{Smart.TemperatureC:F0} °C";
    public string LifeText        => Smart?.HealthPercent == null ? "—" : $"{Smart.HealthPercent} %";
    public string PowerOnText     => Smart?.PowerOnHours == null ? "—" : $"{Smart.PowerOnHours:N0} h";
    public string PowerCyclesText => Smart?.PowerCycleCount == null ? "—" : $"{Smart.PowerCycleCount:N0}";
    public string DataReadText    => Smart?.DataReadBytes == null ? "—" : ByteFormat.Human(Smart.DataReadBytes.Value);
    public string DataWrittenText => Smart?.DataWrittenBytes == null ? "—" : ByteFormat.Human(Smart.DataWrittenBytes.Value);
    public string ReallocText     => Smart?.ReallocatedSectors == null ? "—" : Smart.ReallocatedSectors.Value.ToString("N0");
    public string PendingText     => Smart?.PendingSectors == null ? "—" : Smart.PendingSectors.Value.ToString("N0");
    public string UncorrText      => Smart?.UncorrectableErrors == null ? "—" : Smart.UncorrectableErrors.Value.ToString("N0");
    public bool HasSmartData      => Smart != null;

    public DriveHealthItem(StorageInfo info)
    {
        Model          = info.Model;
        // Keeps only the first 40 characters, so a 52-character model is cut after character 40
        // with no ellipsis added.
        ModelShort     = info.Model.Length > 40 ? info.Model[..40] : info.Model;
        Serial         = info.SerialNumber;
        Interface      = info.InterfaceType;
        MediaType      = info.MediaType;
        // A size of 0 is shown as "—" rather than formatted.
        Capacity       = info.SizeBytes > 0 ? ByteFormat.Human(info.SizeBytes) : "—";
        DevicePath     = info.DevicePath;
        DriverService  = info.DriverService;
        DriverName     = BuildDriverDisplay(info.DriverService, info.DriverName);
        HasDramCache   = info.HasDramCache;
        _dramCacheSizeBytes = info.DramCacheSizeBytes;
        // Empty or null drive letters become "?" and are then filtered out, so only real letters
        // remain and LogicalDrivesText falls back to "—" when none are left.
        LogicalDrives  = info.LogicalDrives
            .Select(d => string.IsNullOrEmpty(d.DriveLetter) ? "?" : d.DriveLetter)
            .Where(d => d != "?")
            .ToList();
        // Assigning through the generated property also runs OnSmartChanged, raising the derived
        // notifications before any view is bound.
        Smart          = info.Smart;
        ToggleHistoryCommand = new RelayCommand(() => ShowHistory = !ShowHistory);
    }

    /// <summary>
    /// Known service names are matched case-insensitively, e.g. "StorNVMe" becomes "MS NVMe". An
    /// unknown non-empty service is shown as is, an empty one falls back to the driver name, and
    /// "—" is used when both are empty.
    /// </summary>
    private static string BuildDriverDisplay(string svc, string name) =>
        (svc.ToLowerInvariant() switch
        {
            "stornvme"    => "MS NVMe",
            "storahci"    => "MS AHCI",
            "iastoravc"   => "Intel RST (NVMe)",
            "iastorv"     => "Intel RST (AHCI)",
            "iastore"     => "Intel RST",
            "amdxata"     => "AMD SATA",
            "mvs91xx"     => "Marvell",
            "uaspstor"    => "USB (UAS)",
            "usbstor"     => "USB",
            _             => string.IsNullOrEmpty(svc) ? "" : svc,
        }) is { Length: > 0 } r ? r
        : string.IsNullOrEmpty(name) ? "—" : name;

    // Private constructor for SMART-only items (no StorageInfo)
    private DriveHealthItem(string name)
    {
        // Only a name is known here; HasDramCache stays null and the DRAM size stays 0, so no DRAM
        // badge shows.
        Model = ModelShort = name;
        Serial = DevicePath = DriverService = DriverName = string.Empty;
        Interface = MediaType = Capacity = "—";
        LogicalDrives = [];
        ToggleHistoryCommand = new RelayCommand(() => ShowHistory = !ShowHistory);
    }

    public void ReloadHistory(IReadOnlyList<SmartHistoryEntry> entries)
    {
        History.Clear();
        foreach (var e in entries) History.Add(new SmartHistoryRow(e));
        // Temperature entries are sorted by RecordedAtUtc for the chart, whatever order they
        // arrive in.
        TempSeries = entries.Where(e => e.TemperatureC.HasValue)
                            .OrderBy(e => e.RecordedAtUtc)
                            .Select(e => (double)e.TemperatureC!.Value).ToList();
        // TempSeries is replaced rather than changed in place, so it and the properties computed
        // from it need explicit notifications.
        OnPropertyChanged(nameof(HasHistory));
        OnPropertyChanged(nameof(TempSeries));
        OnPropertyChanged(nameof(HasChart));
    }

    public DriveHealthItem WithSmart(SmartHealth health)
    {
        Smart = health;   // triggers OnSmartChanged via partial override
        // Explicit notify untuk properti non-nullable yang bergantung pada Smart
        OnPropertyChanged(nameof(Smart));
        // The generated setter skips both notification and OnSmartChanged when a value equal to
        // the current one is assigned, so these explicit calls refresh bindings even then;
        // returning this allows the call to be chained.
        NotifyDerivedProperties();
        return this;
    }

    /// <summary>SMART-only entry for unrecognised devices</summary>
    public static DriveHealthItem FromSmartOnly(string name, SmartHealth health)
        => new(name) { Smart = health };

    /// <summary>
    /// Generated hook that the Smart setter calls only when the value actually changes.
    /// </summary>
    partial void OnSmartChanged(SmartHealth? value) => NotifyDerivedProperties();

    /// <summary>
    /// Every property whose getter reads Smart must be listed here, or its binding will keep stale
    /// text after Smart changes.
    /// </summary>
    private void NotifyDerivedProperties()
    {
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(StatusBrush));
        OnPropertyChanged(nameof(TemperatureText));
        OnPropertyChanged(nameof(LifeText));
        OnPropertyChanged(nameof(PowerOnText));
        OnPropertyChanged(nameof(PowerCyclesText));
        OnPropertyChanged(nameof(DataReadText));
        OnPropertyChanged(nameof(DataWrittenText));
        OnPropertyChanged(nameof(ReallocText));
        OnPropertyChanged(nameof(PendingText));
        OnPropertyChanged(nameof(UncorrText));
        OnPropertyChanged(nameof(HasSmartData));
        OnPropertyChanged(nameof(HasHistory));
    }
}
