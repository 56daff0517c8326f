/*
 * Shows one health card per drive. ApplySnapshot builds the cards from a collected snapshot's
 * storage list and adds stored SMART history. RefreshCommand reads live SMART data in the
 * background and merges it into those cards by model name or by position. ExportCsvCommand writes
 * every stored history row of the listed drives to a CSV file the user picks, and
 * RestartAsAdminCommand relaunches the app elevated. IsEmpty and NeedsAdmin report a state only
 * after loading has ended. NeedsAdmin asks for elevation when the process is not elevated and no
 * listed drive has SMART data.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using MiteZo.Core.Models;
using MiteZo.Hardware;
using MiteZo.UI.Services;

namespace MiteZo.UI.ViewModels;

[SupportedOSPlatform("windows")]
public partial class DiskHealthViewModel : ExportableViewModel {
    /// <summary>
    /// Starts true so neither the empty hint nor the admin prompt shows before the first snapshot
    /// or refresh. The attribute raises change notifications for both derived properties whenever
    /// this value changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty), nameof(NeedsAdmin))]
    private bool _loading = true;

    public ObservableCollection<DriveHealthItem> Drives { get; } = new();

    protected override string[] GetExportSections() => new[] { "storage" };

    public DiskHealthViewModel(MiteZo.UI.Services.AppServices services) {
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        ExportCsvCommand = new RelayCommand(ExportCsv);
        RestartAsAdminCommand = new RelayCommand(() => AdminRights.RelaunchAsAdmin());
    }

    public IAsyncRelayCommand RefreshCommand { get; }
    public IRelayCommand ExportCsvCommand { get; }
    public IRelayCommand RestartAsAdminCommand { get; }
    /// <summary>
    /// These also depend on Drives, which raises no notification for them, so code that changes
    /// Drives raises them by hand.
    /// </summary>
    public bool IsEmpty => !Loading && Drives.Count == 0;
    public bool IsElevated => AdminRights.IsElevated;
    public bool NeedsAdmin => !Loading && !AdminRights.IsElevated && Drives.Any() && Drives.All(d => !d.HasSmartData);

    /// Fills the drive cards from an already-collected snapshot, with stored SMART history.
    public void ApplySnapshot(MiteZo.Core.Models.SystemSnapshot? snapshot) {
        Loading = false;
        // A null snapshot keeps the existing cards and only ends loading, so the empty or admin
        // state can appear.
        if (snapshot is null) {
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(NeedsAdmin));
            return;
        }
        Drives.Clear();
        foreach (var s in snapshot.Storage) {
            var d = new DriveHealthItem(s);
            LoadHistory(d, s.SerialNumber);
            Drives.Add(d);
        }
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(NeedsAdmin));
    }

    private void LoadHistory(DriveHealthItem item, string? serial) {
        // Drives without a serial get no history lookup.
        if (string.IsNullOrEmpty(serial)) return;
        var rows = Services.SmartHistory.GetHistory(serial!, maxEntries: 30);
        item.ReloadHistory(rows);
    }

    /// Reads SMART off the UI thread, merges it into the matching drives
    /// and adds drives known only from SMART.
    private async Task RefreshAsync() {
        Loading = true;
        try {
            // Běží na UI thread → ReadAll() (synchronní SMART disk ioctl) by zaseknul okno.
            var smartReader = Services.SmartReader;
            var readings = await Task.Run(() => smartReader.ReadAll());
            // A reading is matched by model name containing the drive name or the reverse,
            // ignoring case (a blank name matches nothing); without a match, the reading at the
            // same index is used.
            var used = new HashSet<DriveSmartSnapshot>();
            for (var i = 0; i < Drives.Count && i < readings.Count; i++) {
                // Example: a drive with ModelShort "XY 512" matches a reading named "XY 512 PRO"
                // by containment. A drive named "AB" with no containing reading takes readings[i]
                // instead.
                var smart = readings.FirstOrDefault(s => s.DriveName.Length > 0 && Drives[i].ModelShort.Length > 0 && (
                    s.DriveName.Contains(Drives[i].ModelShort, StringComparison.OrdinalIgnoreCase) ||
                    Drives[i].ModelShort.Contains(s.DriveName, StringComparison.OrdinalIgnoreCase)))
                    ?? (i < readings.Count ? readings[i] : null);
                if (smart is not null) {
                    used.Add(smart);
                    // When SupplementNvme returns null, the reading's own health data is kept.
                    var health = Services.SmartReader.SupplementNvme(smart.Health, Drives[i].DevicePath) ?? smart.Health;
                    Drives[i] = Drives[i].WithSmart(health);
                    // History is loaded onto the replacement item so the updated card still shows
                    // the stored rows for this serial.
                    Drives[i].ReloadHistory(Services.SmartHistory.GetHistory(Drives[i].Serial, maxEntries: 30));
                }
            }
            // Readings that no drive took and that match no drive by the same name test get a
            // SMART-only card.
            foreach (var s in readings) {
                if (!used.Contains(s) && !Drives.Any(d => s.DriveName.Length > 0 && d.ModelShort.Length > 0 && (
                    d.ModelShort.Contains(s.DriveName, StringComparison.OrdinalIgnoreCase) ||
                    s.DriveName.Contains(d.ModelShort, StringComparison.OrdinalIgnoreCase))))
                    Drives.Add(DriveHealthItem.FromSmartOnly(s.DriveName, s.Health));
            }
        }
        finally {
            // Runs even if the SMART read throws, so the view always leaves the loading state.
            Loading = false;
            OnPropertyChanged(nameof(NeedsAdmin));
        }
    }

    private void ExportCsv() {
        var loc = Localization.Instance;
        var dlg = new SaveFileDialog {
            Title = loc["disk.export_title"],
            Filter = "CSV (*.csv)|*.csv",
            FileName = $"mitezo-smart-history-{DateTime.Now:yyyyMMdd-HHmmss}.csv",
        };
        // Cancelling the dialog ends the export without writing a file.
        if (dlg.ShowDialog() != true) return;

        var sb = new StringBuilder();
        // The header's column order must match the order of the fields appended for each row
        // below.
        sb.AppendLine("Drive,Serial,RecordedUtc,Status,TemperatureC,HealthPercent,PowerOnHours,DataWrittenBytes,ReallocatedSectors,PendingSectors");
        foreach (var d in Drives) {
            // int.MaxValue entries takes the whole stored history, not the 30 entries shown on cards.
            var rows = Services.SmartHistory.GetHistory(d.Serial, maxEntries: int.MaxValue);
            foreach (var r in rows) {
                sb.Append(Csv(d.Model)).Append(',')
                  .Append(Csv(r.DriveSerial)).Append(',')
                  .Append(r.RecordedAtUtc.ToString("o")).Append(',')
                  .Append(r.Status).Append(',')
                  .Append(r.TemperatureC?.ToString(CultureInfo.InvariantCulture) ?? "").Append(',')
                  .Append(r.HealthPercent?.ToString() ?? "").Append(',')
                  .Append(r.PowerOnHours?.ToString() ?? "").Append(',')
                  .Append(r.DataWrittenBytes?.ToString() ?? "").Append(',')
                  .Append(r.ReallocatedSectors?.ToString() ?? "").Append(',')
                  .Append(r.PendingSectors?.ToString() ?? "")
                  .AppendLine();
            }
        }
        // Encoding.UTF8 writes a byte order mark. A write failure is shown in a message box
        // instead of being thrown.
        try { File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8); }
        catch (Exception ex) { System.Windows.MessageBox.Show(loc["status.error"] + ex.Message, "MiteZo"); }
    }

    /// <summary>
    /// Quotes a field only when it contains a comma or a double quote, and doubles any inner
    /// quotes. For example, a"b,c becomes "a""b,c".
    /// </summary>
    private static string Csv(string value) {
        if (!value.Contains(',') && !value.Contains('"')) return value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
