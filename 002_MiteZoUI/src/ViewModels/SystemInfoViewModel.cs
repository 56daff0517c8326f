/*
 * Presents a hardware and OS snapshot as titled key/value sections, plus a hardware fingerprint,
 * the installed-update list and a battery-report action. Apply is where a SystemSnapshot becomes
 * state: it stores the snapshot, recomputes the fingerprint and rebuilds Sections from scratch.
 * The constructor applies the cached startup snapshot if one exists. RefreshAsync captures a fresh
 * snapshot through the shared services, applies it, then reloads Updates from WMI. Labels are
 * looked up in Localization when Apply runs, so they reflect the language at that moment.
 */
using System.Collections.ObjectModel;
using System.Runtime.Versioning;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiteZo.Core.Models;
using MiteZo.UI.Services;

namespace MiteZo.UI.ViewModels;

[SupportedOSPlatform("windows")]
public partial class SystemInfoViewModel : ExportableViewModel
{
    /// <summary>
    /// These are section keys for the export base class, not the localized titles built in Apply.
    /// </summary>
    protected override string[] GetExportSections() => new[] { "system", "cpu", "memory", "gpu", "storage" };
    [ObservableProperty] private bool _loading;
    [ObservableProperty] private SystemSnapshot? _snapshot;
    /// <summary>
    /// Shows a dash until Apply has computed a fingerprint.
    /// </summary>
    [ObservableProperty] private string _hwidShort = "—";
    [ObservableProperty] private string _hwidFull = "";

    // Installed KBs from Win32_QuickFixEngineering, newest first — feeds the
    // "Updates" panel; reloaded on each refresh.
    public ObservableCollection<UpdateRow> Updates { get; } = new();

    public ObservableCollection<InfoSection> Sections { get; } = new();

    public IAsyncRelayCommand GenerateBatteryReportCommand { get; }
    public IRelayCommand CopyHwidCommand { get; }

    [ObservableProperty] private string _batteryReportStatus = "";

    public SystemInfoViewModel(AppServices services)
    {
        // AsyncRelayCommand reports CanExecute false while a previous report is still being
        // generated, so a second click cannot overlap it.
        GenerateBatteryReportCommand = new AsyncRelayCommand(GenerateBatteryReportAsync);
        // Copy the full hash (not just the short fingerprint).
        CopyHwidCommand = new RelayCommand(() =>
        {
            // Clipboard access can throw when another process holds it open; the failure is
            // ignored and nothing is copied.
            try { System.Windows.Clipboard.SetText(HwidFull); } catch { }
        });
        // Reuse the cached startup snapshot instead of capturing a second one.
        if (Services.CachedSnapshot is { } preloaded)
            Apply(preloaded);
    }

    private async Task GenerateBatteryReportAsync()
    {
        BatteryReportStatus = Localization.Instance["sysinfo.bat_generating"];
        var result = await new MiteZo.Diagnose.Battery.PowercfgBatteryReport().GenerateAsync();
        // A success flag without a path still falls to the failure message, since only a path can
        // be shown and opened.
        if (result.Success && result.OutputPath is not null)
        {
            BatteryReportStatus = string.Format(Localization.Instance["sysinfo.bat_saved"], result.OutputPath);
            try
            {
                // UseShellExecute opens the report with the system's default handler for its file
                // type; if that fails, the saved-path message still stands.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = result.OutputPath, UseShellExecute = true });
            }
            catch { }
        }
        else
        {
            BatteryReportStatus = string.Format(Localization.Instance["sysinfo.bat_failed"], result.Error);
        }
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // Loading is cleared in finally so a failed or cancelled capture does not leave the busy
        // indicator on. The exception still reaches the caller, and Apply and LoadUpdates are then
        // skipped.
        Loading = true;
        try
        {
            Apply(await Services.CaptureSnapshotAsync(ct));
            LoadUpdates();
        }
        finally { Loading = false; }
    }

    private void LoadUpdates()
    {
        // Cleared first so a failed query leaves an empty list rather than the previous results.
        Updates.Clear();
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT HotFixID, Description, InstalledOn FROM Win32_QuickFixEngineering");
            // Rows are gathered and sorted before any are added, so the bound collection receives
            // them once, in final order.
            var items = new List<UpdateRow>();
            foreach (System.Management.ManagementObject mo in searcher.Get())
            {
                // Each ManagementObject is disposed as soon as its three properties are read;
                // missing properties become empty strings.
                using (mo)
                {
                    var raw = mo["HotFixID"]?.ToString() ?? "";
                    var desc = mo["Description"]?.ToString() ?? "";
                    // Raw date string as WMI reports it — no DateTime parsing here.
                    var when = mo["InstalledOn"]?.ToString() ?? "";
                    items.Add(new UpdateRow(raw, desc, when));
                }
            }
            items.Sort((a, b) =>
            {
                // Sort newest first; a date that does not parse reads as DateTime.MinValue and
                // sorts last.
                DateTime.TryParse(a.InstalledOn, out var da);
                DateTime.TryParse(b.InstalledOn, out var db);
                // The arguments are swapped to give descending order: when b was installed later,
                // the result is positive and a is placed after b.
                return db.CompareTo(da);
            });
            foreach (var u in items) Updates.Add(u);
        }
        catch { /* WMI hotfix query failure is non-fatal — Updates stays empty */ }
    }

    private void Apply(SystemSnapshot s)
    {
        Snapshot = s;
        // Every call replaces all rows with those of the given snapshot; nothing from a previous
        // snapshot survives.
        Sections.Clear();

        var loc = Localization.Instance;

        // Recomputed from each snapshot applied. HwidFull keeps the full hash for copying and
        // HwidShort the short form for display.
        var hw = MiteZo.Hardware.HwidService.Compute(s);
        HwidFull = hw.FullHashHex;
        HwidShort = hw.ShortFingerprint;

        Sections.Add(new InfoSection(loc["sysinfo.section_os"], new (string, string)[]
        {
            (loc["sysinfo.label_os"], s.Os.Caption),
            (loc["sysinfo.label_version"], s.Os.Version),
            (loc["sysinfo.label_build"], s.Os.BuildNumber),
            (loc["sysinfo.label_arch"], s.Os.Architecture),
            (loc["sysinfo.label_computer"], s.Os.ComputerName),
            (loc["sysinfo.label_user"], s.Os.UserName),
            (loc["sysinfo.label_activated"], s.Os.IsActivated ? "Yes" : "—")
        }));

        Sections.Add(new InfoSection(loc["sysinfo.section_mb"], new (string, string)[]
        {
            (loc["sysinfo.label_manufacturer"], s.Motherboard.Manufacturer),
            (loc["sysinfo.label_product"], s.Motherboard.Product),
            (loc["sysinfo.label_version"], s.Motherboard.Version),
            (loc["sysinfo.label_serial"], s.Motherboard.SerialNumber),
        }));

        // The BIOS title, the SMBIOS label and the Enabled/Disabled/Present texts are fixed
        // strings; only the looked-up labels follow the language.
        Sections.Add(new InfoSection("BIOS / UEFI", new (string, string)[]
        {
            (loc["sysinfo.label_vendor"], s.Bios.Manufacturer),
            (loc["sysinfo.label_version"], s.Bios.Version),
            (loc["sysinfo.label_rel_date"], s.Bios.ReleaseDate),
            ("SMBIOS", s.Bios.SmbiosVersion),
            (loc["sysinfo.label_secure_boot"], s.Bios.SecureBootEnabled ? "Enabled" : "Disabled"),
            (loc["sysinfo.label_tpm"], s.Bios.TpmPresent ? "Present" : "—"),
        }));

        // Each CPU, memory module, GPU and drive gets its own section, so the section count varies
        // with the machine and an empty list adds none.
        foreach (var cpu in s.Cpus)
        {
            Sections.Add(new InfoSection($"CPU — {cpu.Name}", new (string, string)[]
            {
                (loc["sysinfo.label_manufacturer"], cpu.Manufacturer),
                (loc["sysinfo.label_arch"], cpu.Architecture),
                (loc["sysinfo.label_cores"], cpu.NumberOfCores.ToString()),
                (loc["sysinfo.label_threads"], cpu.NumberOfLogicalProcessors.ToString()),
                (loc["sysinfo.label_clock"], $"{cpu.MaxClockSpeedMhz} MHz"),
                ("L2", $"{cpu.L2CacheSizeKb} KB"),
                ("L3", $"{cpu.L3CacheSizeKb} KB"),
                (loc["sysinfo.label_socket"], cpu.Socket),
            }));
        }

        // Sizes go through ByteFormat.Human, while configured and rated speeds are printed as raw
        // MT/s numbers.
        foreach (var m in s.MemoryModules)
        {
            Sections.Add(new InfoSection($"RAM — {m.DeviceLocator}", new (string, string)[]
            {
                (loc["sysinfo.label_type"], m.MemoryType),
                (loc["sysinfo.label_size"], MiteZo.Core.Util.ByteFormat.Human(m.CapacityBytes)),
                ($"{loc["sysinfo.label_speed"]} (config)", $"{m.ConfiguredSpeedMTs} MT/s"),
                ($"{loc["sysinfo.label_speed"]} (rated)", $"{m.SpeedMTs} MT/s"),
                (loc["sysinfo.label_manufacturer"], m.Manufacturer),
                ("Part Number", m.PartNumber)
            }));
        }

        foreach (var gpu in s.Gpus)
        {
            Sections.Add(new InfoSection($"GPU — {gpu.Name}", new (string, string)[]
            {
                (loc["sysinfo.label_manufacturer"], gpu.Manufacturer),
                (loc["sysinfo.label_driver"], gpu.DriverVersion),
                (loc["sysinfo.label_rel_date"], gpu.DriverDate),
                (loc["sysinfo.label_vram"], MiteZo.Core.Util.ByteFormat.Human(gpu.AdapterRamBytes)),
                (loc["sysinfo.label_resolution"], $"{gpu.CurrentResolution} @ {gpu.CurrentRefreshRateHz}Hz"),
            }));
        }

        foreach (var d in s.Storage)
        {
            // A drive with no SMART data shows N/A; otherwise PredictFailure chooses between the
            // failure warning and OK.
            Sections.Add(new InfoSection($"Storage — {d.Model}", new (string, string)[]
            {
                (loc["sysinfo.label_interface"], d.InterfaceType),
                (loc["sysinfo.label_media"], d.MediaType),
                (loc["sysinfo.label_size"], MiteZo.Core.Util.ByteFormat.Human(d.SizeBytes)),
                ("Firmware", d.Firmware),
                (loc["sysinfo.label_status"], d.Status),
                (loc["sysinfo.label_smart"], d.Smart?.PredictFailure switch
                {
                    true => "FAIL imminent",
                    false => "OK",
                    null => "N/A"
                })
            }));
        }

        // The property pattern rejects both a null Battery and one whose design capacity is zero
        // or less, so such systems get no battery section.
        if (s.Battery is { DesignCapacityMwh: > 0 } b)
        {
            Sections.Add(new InfoSection(loc["sysinfo.section_battery"], new (string, string)[]
            {
                (loc["sysinfo.label_name"], b.Name),
                (loc["sysinfo.label_chemistry"], b.Chemistry),
                ("Design", $"{b.DesignCapacityMwh} mWh"),
                ("Full Charge", $"{b.FullChargeCapacityMwh} mWh"),
                (loc["sysinfo.label_wear"], $"{b.WearLevelPercent:F1}%"),
                ("Charge", $"{b.EstimatedChargeRemainingPercent}%"),
            }));
        }
    }
}

/// <summary>
/// A display group whose title and rows are fixed at construction.
/// </summary>
public sealed class InfoSection
{
    public string Title { get; }
    public List<KeyValueRow> Rows { get; }

    public InfoSection(string title, IEnumerable<(string Key, string Value)> rows)
    {
        Title = title;
        // Null values become empty strings so bindings never receive null. The rows are copied
        // into a list once, so later changes to the source sequence are not seen.
        Rows = rows.Select(r => new KeyValueRow(r.Key, r.Value ?? string.Empty)).ToList();
    }
}
