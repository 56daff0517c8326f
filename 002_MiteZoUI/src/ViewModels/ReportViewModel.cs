/*
 * Exports a report file in HTML, verified HTML or JSON, built from the system snapshot, the
 * current sensor readings, the benchmark session and the last diagnostic report. The three
 * commands run the same ExportAsync, each with its own exporter. IsExporting is the shared state
 * that disables all three while a run is in progress. Status shows localized progress, result and
 * error text for the view.
 */
using System.IO;
using System.Runtime.Versioning;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiteZo.Core.Abstractions;
using MiteZo.Report;
using MiteZo.UI.Services;

namespace MiteZo.UI.ViewModels;

[SupportedOSPlatform("windows")]
public partial class ReportViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly BenchmarkViewModel _bench;
    private readonly DiagnosticViewModel _diag;

    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _isExporting;

    public IAsyncRelayCommand ExportHtmlCommand { get; }
    public IAsyncRelayCommand ExportVerifiedCommand { get; }
    public IAsyncRelayCommand ExportJsonCommand { get; }

    public ReportViewModel(AppServices services,
        BenchmarkViewModel bench, DiagnosticViewModel diag)
    {
        _services = services;
        _bench = bench;
        _diag = diag;
        Status = MiteZo.UI.Services.Localization.Instance["report.status_hint"];
        MiteZo.UI.Services.Localization.Instance.LanguageChanged += () =>
        {
            // While an export runs, a language switch leaves Status alone. Otherwise any message,
            // including a saved or error message, is replaced by the hint in the new language.
            if (!IsExporting) Status = MiteZo.UI.Services.Localization.Instance["report.status_hint"];
        };
        // A new exporter is built on each run. CanExecute is false while IsExporting is set, so a
        // second export cannot start during the first.
        ExportHtmlCommand = new AsyncRelayCommand(() => ExportAsync(new HtmlReportExporter()),
            () => !IsExporting);
        ExportVerifiedCommand = new AsyncRelayCommand(() => ExportAsync(new VerifiedHtmlReportExporter()),
            () => !IsExporting);
        ExportJsonCommand = new AsyncRelayCommand(() => ExportAsync(new JsonReportExporter()),
            () => !IsExporting);
    }

    partial void OnIsExportingChanged(bool value)
    {
        // Without these calls the commands would not re-query CanExecute when IsExporting flips,
        // and their buttons would stay in their old enabled state.
        ExportHtmlCommand.NotifyCanExecuteChanged();
        ExportVerifiedCommand.NotifyCanExecuteChanged();
        ExportJsonCommand.NotifyCanExecuteChanged();
    }

    private async Task ExportAsync(IReportExporter exporter)
    {
        IsExporting = true;
        try
        {
            // Reuses the cached snapshot and captures one only when none exists. Readings come
            // from the latest poll, or from a direct monitor read when no poll has produced data
            // yet.
            var snap = _services.CachedSnapshot ?? await _services.CaptureSnapshotAsync();
            var readings = _services.Polling.Latest.Count > 0
                ? _services.Polling.Latest
                : _services.Monitor.Read();

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = string.Format(MiteZo.UI.Services.Localization.Instance["report.dialog_title"], exporter.FormatName),
                FileName = $"MiteZo_{DateTime.Now:yyyyMMdd_HHmmss}{exporter.FileExtension}",
                Filter = $"{exporter.FormatName} (*{exporter.FileExtension})|*{exporter.FileExtension}|All files (*.*)|*.*",
            };
            // ShowDialog returns bool?, so both null and false count as a cancel; finally still
            // clears IsExporting.
            if (dlg.ShowDialog() != true)
            {
                Status = MiteZo.UI.Services.Localization.Instance["report.status_cancelled"];
                return;
            }

            await using (var fs = File.Create(dlg.FileName))
            {
                // Only the HTML exporter gets the localization lookup as translator. The benchmark
                // session is passed only when it holds results, otherwise null.
                if (exporter is HtmlReportExporter html)
                {
                    await html.ExportSectionsAsync(fs, snap, readings,
                        _bench.Session.Results.Count > 0 ? _bench.Session : null,
                        _diag.LastReport, sections: null, translator: k => MiteZo.UI.Services.Localization.Instance[k]);
                }
                else
                {
                    await exporter.ExportAsync(fs, snap, readings,
                        _bench.Session.Results.Count > 0 ? _bench.Session : null,
                        _diag.LastReport);
                }
            }
            // The stream is already disposed here, so the file is closed before it is reported and
            // opened.
            Status = string.Format(MiteZo.UI.Services.Localization.Instance["report.status_saved"], dlg.FileName);
            try
            {
                // UseShellExecute opens the file with its associated application. A failure here
                // is swallowed, so a saved file is never reported as an export error.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                { FileName = dlg.FileName, UseShellExecute = true });
            }
            catch { /* opening is best-effort */ }
        }
        catch (Exception ex) { Status = MiteZo.UI.Services.Localization.Instance["status.error"] + ex.Message; }
        finally { IsExporting = false; }
    }
}
