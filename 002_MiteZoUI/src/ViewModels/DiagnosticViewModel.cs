/*
 * Runs the full diagnostic pass on demand and exposes its results for binding. RunCommand calls
 * RunAsync, which takes the cached system snapshot (or captures one) and the latest sensor
 * readings and passes both to the diagnostics service. The resulting report then goes to a
 * prescription engine. Findings and Recommendations are refilled on each run, and Summary turns
 * the overall severity into a localized line with the prescription count. IsRunning disables the
 * command during a run and keeps a language change from touching Summary while a run is active.
 */
using System.Collections.ObjectModel;
using System.Runtime.Versioning;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiteZo.Core.Models;
using MiteZo.Diagnose;
using MiteZo.UI.Services;

namespace MiteZo.UI.ViewModels;

[SupportedOSPlatform("windows")]
public partial class DiagnosticViewModel : ExportableViewModel {
    [ObservableProperty]
    private bool _isRunning;

    [ObservableProperty]
    private DiagnosticSeverity _overallSeverity;

    [ObservableProperty]
    private string _summary = "";

    [ObservableProperty]
    private DiagnosticReport? _lastReport;

    public ObservableCollection<DiagnosticFinding> Findings { get; } = new();
    public ObservableCollection<Prescription> Recommendations { get; } = new();

    [ObservableProperty]
    private PrescriptionBundle? _prescriptions;

    /// <summary>
    /// The cast tells the compiler which constructor parameter type the null argument is for.
    /// </summary>
    private readonly PrescriptionEngine _prescriber = new((AffiliateLinkProvider?)null);

    protected override string[] GetExportSections() => new[] { "diag" };
    protected override DiagnosticReport? GetExportDiagnostics() => LastReport;

    public DiagnosticViewModel(AppServices services) {
        Summary = Localization.Instance["diag.status_hint"];

        // When idle, a language switch resets Summary to the hint in the new language, which also
        // replaces a summary left by a finished run.
        Localization.Instance.LanguageChanged += () => {
            if (!IsRunning) {
                Summary = Localization.Instance["diag.status_hint"];
            }
        };

        RunCommand = new AsyncRelayCommand(
            RunAsync,
            () => !IsRunning
        );
    }

    public IAsyncRelayCommand RunCommand { get; }

    /// <summary>
    /// Re-evaluates CanExecute so the command turns off when a run starts and back on when the
    /// finally block clears IsRunning.
    /// </summary>
    partial void OnIsRunningChanged(bool value) => ((AsyncRelayCommand)RunCommand).NotifyCanExecuteChanged();

    private async Task RunAsync() {
        IsRunning = true;
        Findings.Clear();
        Recommendations.Clear();

        try {
            var snap = Services.CachedSnapshot ?? await Services.CaptureSnapshotAsync();
            var sensors = Services.Polling.Latest;
            // With no polled readings yet, polling is started for later use and the monitor is
            // read directly once for this run.
            if (sensors.Count == 0) {
                Services.Polling.Start();
                sensors = Services.Monitor.Read();
            }

            var report = await Services.Diagnostics.RunAllAsync(snap, sensors);

            LastReport = report;
            foreach (var f in report.Findings) Findings.Add(f);
            OverallSeverity = report.Overall;

            Prescriptions = _prescriber.Generate(report, snap);
            foreach (var p in Prescriptions.Items) Recommendations.Add(p);

            var loc = Localization.Instance;
            // Example: a Warning report with 3 prescriptions formats the diag.summary_warning text
            // with 3. Any severity not listed here gets the ok text.
            var key = OverallSeverity switch {
                DiagnosticSeverity.Critical => "diag.summary_critical",
                DiagnosticSeverity.Warning  => "diag.summary_warning",
                DiagnosticSeverity.Info     => "diag.summary_info",
                _                            => "diag.summary_ok",
            };
            Summary = string.Format(loc[key], Prescriptions.Items.Count);
        }
        catch (Exception ex) {
            // The collections may be left empty or partly filled, and LastReport keeps the
            // previous report if the failure came before it was set.
            Summary = Localization.Instance["status.error"] + ex.Message;
        }
        finally {
            IsRunning = false;
        }
    }
}
