/*
 * Keeps a live table of sensor rows fed by polling updates, with kind and text filters, a min/max
 * reset and CSV export. OnUpdated matches readings to rows by Identifier, updates existing rows in
 * place and appends new ones, recording each new kind. FilteredRows is a filtered copy of Rows
 * that ApplyFilter rebuilds from scratch. SensorRow holds the display strings for one sensor and,
 * after a reset, tracks its own extremes instead of the reading's.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.Versioning;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiteZo.Core.Models;
using MiteZo.UI.Services;

namespace MiteZo.UI.ViewModels;

[SupportedOSPlatform("windows")]
public partial class SensorsViewModel : ExportableViewModel
{
    protected override string[] GetExportSections() => ["sensors"];

    public ObservableCollection<SensorRow> Rows { get; } = new();
    public ObservableCollection<SensorRow> FilteredRows { get; } = new();
    public ObservableCollection<string> AvailableKinds { get; } = new();

    /// <summary>True when the app is not running with admin rights.</summary>
    public bool NeedsAdmin => !AdminRights.IsElevated;

    [ObservableProperty] private string _filterKind = "";
    [ObservableProperty] private string _filterText = "";

    public SensorsViewModel(AppServices services)
    {
        ResetMinMaxCommand = new RelayCommand(ResetMinMax);
        ExportCsvCommand = new RelayCommand(ExportCsv);
        Services.Polling.Updated += OnUpdated;
        // Replays the latest poll so rows appear without waiting for the next update.
        if (Services.Polling.Latest.Count > 0) OnUpdated(Services.Polling.Latest);
    }

    public IRelayCommand ResetMinMaxCommand { get; }
    public IRelayCommand ExportCsvCommand { get; }

    partial void OnFilterKindChanged(string value) => ApplyFilter();
    partial void OnFilterTextChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        // An empty kind or blank text disables that filter. The text is trimmed and matched
        // case-insensitively against sensor or hardware name, so " cpu " matches a hardware name
        // containing "CPU".
        FilteredRows.Clear();
        var kind = FilterKind;
        var q = FilterText.Trim();
        foreach (var r in Rows)
        {
            if (!string.IsNullOrEmpty(kind) && !r.SensorKind.Equals(kind, StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.IsNullOrEmpty(q)
                && !r.SensorName.Contains(q, StringComparison.OrdinalIgnoreCase)
                && !r.HardwareName.Contains(q, StringComparison.OrdinalIgnoreCase)) continue;
            FilteredRows.Add(r);
        }
    }

    private void OnUpdated(IReadOnlyList<SensorReading> readings)
    {
        // The lookup is rebuilt from Rows on every update.
        var byId = Rows.ToDictionary(r => r.Identifier);
        var added = false;
        foreach (var reading in readings)
        {
            if (byId.TryGetValue(reading.Identifier, out var existing))
            {
                existing.Update(reading);
            }
            else
            {
                var row = new SensorRow(reading);
                Rows.Add(row);
                added = true;
                if (!AvailableKinds.Contains(row.SensorKind)) AvailableKinds.Add(row.SensorKind);
            }
        }
        // Existing rows change through property notifications and the same objects sit in
        // FilteredRows, so the filter is rerun only when rows were added.
        if (added) ApplyFilter();
    }

    private void ResetMinMax()
    {
        // Each row then keeps its own Min and Max from the values that follow.
        foreach (var r in Rows) r.ResetMinMax();
    }

    private void ExportCsv()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export Sensors to CSV",
            FileName = $"MiteZo_sensors_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
            Filter = "CSV (*.csv)|*.csv|All files (*.*)|*.*",
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            using var sw = new StreamWriter(dlg.FileName, false, Encoding.UTF8);
            sw.WriteLine("Hardware,Type,Sensor,Value,Min,Max");
            // Writes every row regardless of the active filters, with each field quoted.
            foreach (var r in Rows)
                sw.WriteLine($"\"{Esc(r.HardwareName)}\",\"{Esc(r.SensorKind)}\",\"{Esc(r.SensorName)}\",\"{Esc(r.Value)}\",\"{Esc(r.Min)}\",\"{Esc(r.Max)}\"");
        }
        catch (Exception ex) { System.Windows.MessageBox.Show("Export failed: " + ex.Message, "MiteZo"); }
    }

    /// <summary>
    /// Doubles embedded quotes for the quoted CSV fields, so a"b is written as a""b.
    /// </summary>
    private static string Esc(string s) => s.Replace("\"", "\"\"");
}

public sealed partial class SensorRow : ObservableObject
{
    [ObservableProperty] private string _value = "—";
    [ObservableProperty] private string _min = "—";
    [ObservableProperty] private string _max = "—";

    public SensorRow(SensorReading r)
    {
        Identifier = r.Identifier;
        HardwareName = r.HardwareName;
        HardwareKind = r.HardwareKind.ToString();
        SensorName = FriendlyName(r);
        SensorKind = r.Kind.ToString();
        _kind = r.Kind;
        // Gives the ordering rank: temperature 0 through voltage 5, and every other kind 6.
        SortKey = r.Kind switch
        {
            Core.Models.SensorKind.Temperature => 0,
            Core.Models.SensorKind.Fan => 1,
            Core.Models.SensorKind.Clock => 2,
            Core.Models.SensorKind.Power => 3,
            Core.Models.SensorKind.Load => 4,
            Core.Models.SensorKind.Voltage => 5,
            _ => 6,
        };
        // Fills Value, Min and Max from the first reading.
        Update(r);
    }

    private SensorKind _kind;
    public string Identifier { get; }
    public string HardwareName { get; }
    public string HardwareKind { get; }
    public string SensorName { get; }
    public string SensorKind { get; }
    public int SortKey { get; }

    // Set by ResetMinMax: from then on Min and Max come from the values seen since the reset.
    private bool _ownMinMax;
    /// <summary>
    /// Both stay null until a numeric value arrives after a reset.
    /// </summary>
    private double? _minSinceReset, _maxSinceReset;

    public void Update(SensorReading r)
    {
        Value = r.FormattedValue;
        // Readings with a null Value leave the since-reset extremes untouched.
        if (_ownMinMax && r.Value is { } v)
        {
            // For example, values 40, 35 and 50 after a reset give min 35 and max 50.
            _minSinceReset = Math.Min(_minSinceReset ?? v, v);
            _maxSinceReset = Math.Max(_maxSinceReset ?? v, v);
        }
        // Until the first reset, Min and Max mirror the reading's own Min and Max.
        var min = _ownMinMax ? _minSinceReset : r.Min;
        var max = _ownMinMax ? _maxSinceReset : r.Max;
        Min = min.HasValue ? Core.Models.SensorKindExtensions.Format(r.Kind, min.Value) : "—";
        Max = max.HasValue ? Core.Models.SensorKindExtensions.Format(r.Kind, max.Value) : "—";
    }

    /// <summary>
    /// The dashes show until the next Update supplies a value.
    /// </summary>
    public void ResetMinMax() { Min = "—"; Max = "—"; _ownMinMax = true; _minSinceReset = _maxSinceReset = null; }

    /// <summary>Improves labels for LibreHardwareMonitor composite CPU temp sensors.</summary>
    private static string FriendlyName(SensorReading r)
    {
        var n = r.Name;
        if (r.HardwareKind == Core.Models.HardwareKind.Cpu && r.Kind == Core.Models.SensorKind.Temperature)
        {
            if (n.Equals("Temperature", StringComparison.OrdinalIgnoreCase))
                return "Temperature (Composite)";
            // The match is not anchored, so "Core Temperature 3" also becomes "Temperature (Sensor
            // 3)". Other hardware and sensor kinds keep their raw name.
            var m = System.Text.RegularExpressions.Regex.Match(n, @"Temperature\s*(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (m.Success) return $"Temperature (Sensor {m.Groups[1].Value})";
        }
        return n;
    }
}
