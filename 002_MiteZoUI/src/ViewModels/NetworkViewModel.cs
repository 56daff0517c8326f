/*
 * Runs a one-shot network check. RunAsync clears the previous output, runs the quick diagnostic
 * engine with its progress text routed into Status, copies its pings and DNS results into the
 * bound collections, then adds local listening ports and the connected Wi-Fi info, and finishes
 * with a status built from the speed outcome. IsRunning disables RunCommand for the whole run, and
 * CancellationToken.None is passed throughout, so a run cannot be cancelled.
 */
using System.Collections.ObjectModel;
using System.Runtime.Versioning;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiteZo.Core.Models;
using MiteZo.Network;
using MiteZo.UI.Services;

namespace MiteZo.UI.ViewModels;

[SupportedOSPlatform("windows")]
public partial class NetworkViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RunCommand))]
    private bool _isRunning;
    [ObservableProperty] private string _status = "";

    /// <summary>
    /// These collections are cleared and refilled in place, so bindings to them stay attached
    /// across runs.
    /// </summary>
    public ObservableCollection<PingStatistics> Pings { get; } = new();
    public ObservableCollection<DnsResult> Dns { get; } = new();
    public ObservableCollection<PortScanEntry> LocalPorts { get; } = new();
    [ObservableProperty] private WifiInfo? _wifi;
    [ObservableProperty] private NetworkSummary? _result;

    public NetworkViewModel()
    {
        Status = Localization.Instance["net.status_hint"];
        Localization.Instance.LanguageChanged += () =>
        {
            if (!IsRunning) Status = Localization.Instance["net.status_hint"];
        };
        RunCommand = new AsyncRelayCommand(RunAsync, () => !IsRunning);
    }

    public IAsyncRelayCommand RunCommand { get; }

    private async Task RunAsync()
    {
        IsRunning = true;
        Pings.Clear();
        Dns.Clear();
        LocalPorts.Clear();
        // Result is not cleared here, so the previous summary stays visible until the engine
        // returns a new one.
        Wifi = null;
        Status = Localization.Instance["net.status_measuring"];
        try
        {
            var engine = new NetworkDiagnosticEngine(null, null, null);
            var progress = new Progress<string>(s => Status = s);
            var summary = await engine.RunQuickAsync(progress, CancellationToken.None);
            Result = summary;
            foreach (var p in summary.Pings) Pings.Add(p);
            foreach (var d in summary.Dns) Dns.Add(d);

            // Runs only after the engine finishes; if this or the Wi-Fi lookup throws, the catch
            // sets the error status while pings and DNS already added stay shown.
            foreach (var p in new PortScanService().ScanLocalListeners().Ports) LocalPorts.Add(p);

            Wifi = await WifiService.GetConnectedAsync(CancellationToken.None);

            var loc = Localization.Instance;
            var speed = summary.Speed;
            // Without a speed result this shows the generic done text; otherwise it shows the
            // download rate with two decimals and the duration in seconds with one, or the
            // engine's error when the download failed.
            Status = speed == null
                ? loc["status.done"]
                : speed.DownloadOk
                    ? string.Format(loc["net.status_done_dl"], $"{speed.DownloadMbps:F2}", $"{speed.DownloadDuration.TotalSeconds:F1}")
                    : string.Format(loc["net.status_done_dl_fail"], speed.Error);
        }
        catch (Exception ex)
        {
            Status = Localization.Instance["status.error"] + ex.Message;
        }
        finally
        {
            IsRunning = false;
        }
    }
}
