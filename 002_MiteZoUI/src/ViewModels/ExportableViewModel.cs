using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using MiteZo.Core.Models;
using MiteZo.Report;
using MiteZo.UI.Services;

namespace MiteZo.UI.ViewModels;

/// <summary>Base for pages that can export the current view to HTML / TXT / JSON.</summary>
[SupportedOSPlatform("windows")]
public abstract class ExportableViewModel : ObservableObject
{
    protected readonly AppServices Services = AppServices.Current;

    /// <summary>IDs of HtmlReportExporter sections that represent this page.</summary>
    protected abstract string[] GetExportSections();

    /// <summary>The page's own data for the bench and diag sections; null where the page has none.</summary>
    protected virtual BenchmarkSession? GetExportBenchmark() => null;
    protected virtual DiagnosticReport? GetExportDiagnostics() => null;

    public IAsyncRelayCommand ExportPageCommand { get; }

    protected ExportableViewModel()
    {
        ExportPageCommand = new AsyncRelayCommand(ExportPageAsync);
    }

    private async Task ExportPageAsync()
    {
        try
        {
            // Reuses the cached snapshot when there is one, so a capture only runs if none has
            // been taken yet.
            SystemSnapshot snapshot = Services.CachedSnapshot ?? await Services.CaptureSnapshotAsync();
            // Polling yields no readings until it has started and completed a cycle, so the
            // monitor is read directly instead.
            var latest = Services.Polling.Latest.Count > 0 ? Services.Polling.Latest : Services.Monitor.Read();

            var exporter = new HtmlReportExporter();
            // The file name drops "ViewModel" from the concrete type, so FooViewModel gives
            // MiteZo_Foo_ plus a local yyyyMMdd_HHmmss stamp and the extension.
            var dlg = new SaveFileDialog
            {
                Title = string.Format(Localization.Instance["report.dialog_title"], exporter.FormatName),
                FileName = $"MiteZo_{GetType().Name.Replace("ViewModel", "")}_{DateTime.Now:yyyyMMdd_HHmmss}{exporter.FileExtension}",
                Filter = $"{exporter.FormatName} (*{exporter.FileExtension})|*{exporter.FileExtension}|All files (*.*)|*.*"
            };
            if (dlg.ShowDialog() != true) return;

            // The stream is disposed before the shell opens the file, so the viewer sees the
            // complete report.
            await using (var fs = File.Create(dlg.FileName))
            {
                await exporter.ExportSectionsAsync(fs, snapshot, latest, GetExportBenchmark(), GetExportDiagnostics(), GetExportSections(),
                    k => Localization.Instance[k]);
            }

            try
            {
                // UseShellExecute opens the report in the application associated with its
                // extension.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                { FileName = dlg.FileName, UseShellExecute = true });
            }
            catch { }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(Localization.Instance["status.error"] + ex.Message, "MiteZo");
        }
    }
}
