/*
 * Turns a SystemSnapshot into an ordered list of label and value rows for the dashboard. Labels
 * and formats are looked up in Localization when ApplySnapshot runs, so rows already shown change
 * language only on the next call.
 */
using System.Collections.ObjectModel;
using System.Runtime.Versioning;
using CommunityToolkit.Mvvm.ComponentModel;
using MiteZo.Core.Models;
using MiteZo.Core.Util;
using MiteZo.UI.Services;

namespace MiteZo.UI.ViewModels;

[SupportedOSPlatform("windows")]
public partial class DashboardViewModel : ObservableObject
{
    public ObservableCollection<KeyValueRow> Summary { get; } = new();

    public DashboardViewModel(AppServices services) { }

    /// <summary>Rebuilds the summary rows from the snapshot; a null snapshot keeps the rows shown.</summary>
    public void ApplySnapshot(SystemSnapshot? snapshot)
    {
        if (snapshot is null) return;
        var loc = Localization.Instance;
        // Rows are cleared and rebuilt on each call, so their order is fixed: computer, OS, CPUs,
        // RAM, GPUs, drives, board, battery.
        Summary.Clear();

        Summary.Add(new KeyValueRow(loc["sysinfo.label_computer"], snapshot.Os.ComputerName));
        Summary.Add(new KeyValueRow(loc["sysinfo.label_os"], $"{snapshot.Os.Caption} ({snapshot.Os.BuildNumber})"));
        // One row per CPU entry, so a two-socket machine shows two CPU rows.
        foreach (var cpu in snapshot.Cpus)
            Summary.Add(new KeyValueRow(loc["dash.label_cpu"],
                string.Format(loc["dash.cpu_fmt"], cpu.Name, cpu.NumberOfCores, cpu.NumberOfLogicalProcessors)));

        // Capacities are summed in a ulong; two 8 GiB modules give 17,179,869,184 bytes, shown
        // through ByteFormat.Human next to the module count 2.
        ulong ram = 0;
        foreach (var m in snapshot.MemoryModules) ram += m.CapacityBytes;
        Summary.Add(new KeyValueRow(loc["dash.label_ram"],
            string.Format(loc["dash.ram_fmt"], ByteFormat.Human(ram), snapshot.MemoryModules.Count)));

        if (snapshot.Gpus.Count > 0)
            Summary.Add(new KeyValueRow(loc["dash.label_gpu"], string.Join(", ", snapshot.Gpus.Select(g => g.Name))));
        foreach (var d in snapshot.Storage)
            Summary.Add(new KeyValueRow(loc["dash.label_storage"], $"{d.Model} ({ByteFormat.Human(d.SizeBytes)})"));
        // Trim removes the stray space left when either the manufacturer or the product is empty.
        Summary.Add(new KeyValueRow(loc["sysinfo.section_mb"],
            $"{snapshot.Motherboard.Manufacturer} {snapshot.Motherboard.Product}".Trim()));
        // Same rule as the system info page: a battery counts only with a design capacity.
        if (snapshot.Battery is { DesignCapacityMwh: > 0 } b)
            Summary.Add(new KeyValueRow(loc["dash.label_battery_wear"], $"{b.WearLevelPercent:F1}%"));
    }
}
