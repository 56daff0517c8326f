/*
 * Shell view model that creates each page view model once and swaps CurrentPage between them by a
 * navigation key. The pages that take AppServices share its single instance, and Report also
 * receives the Benchmark and Diagnostic page instances. After construction, InitializeAsync must
 * be called to load system info, pass the cached snapshot to Dashboard and DiskHealth, and start
 * polling. The page title and the ready status are re-translated on language changes through
 * _currentPageKey and _readyText.
 */
using System.Runtime.Versioning;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiteZo.UI.Services;
using MiteZo.UI.Views;

namespace MiteZo.UI.ViewModels;

[SupportedOSPlatform("windows")]
public partial class MainViewModel : ObservableObject
{
    private readonly AppServices _services;

    [ObservableProperty] private object? _currentPage;
    [ObservableProperty] private string _currentPageTitle;
    [ObservableProperty] private string _statusText;

    public DashboardViewModel Dashboard { get; }
    public SensorsViewModel Sensors { get; }
    public SystemInfoViewModel SystemInfo { get; }
    public DiskHealthViewModel DiskHealth { get; }
    public BenchmarkViewModel Benchmark { get; }
    public DiagnosticViewModel Diagnostic { get; }
    public NetworkViewModel Network { get; }
    public GamesViewModel Games { get; }
    public StressViewModel Stress { get; }
    public ProcessesViewModel Processes { get; }
    public ReportViewModel Report { get; }
    public SettingsViewModel Settings { get; }
    public MemTestViewModel MemTest { get; }
    public DriversViewModel Drivers { get; }
    public PowerFixViewModel PowerFix { get; }
    public AutostartViewModel Autostart { get; }
    public SystemTimelineViewModel Timeline { get; }
    /// <summary>
    /// Both are read from AdminRights on every get. This class raises no change notification for
    /// them.
    /// </summary>
    public bool IsElevated => AdminRights.IsElevated;
    public bool NeedsAdmin => !AdminRights.IsElevated;

    public IRelayCommand<string> NavigateCommand { get; }
    public IRelayCommand RestartAsAdminCommand { get; }
    public IRelayCommand OpenKofiCommand { get; }
    public IRelayCommand CopyBitcoinCommand { get; }
    public IRelayCommand OpenSiteCommand { get; }

    /// <summary>
    /// This is a title key, not a navigation key. It is stored so OnLanguageChanged can
    /// re-translate the title. It starts at the dashboard to match the initial page.
    /// </summary>
    private string _currentPageKey = "page.dashboard";
    /// <summary>
    /// Holds the ready text in the current language. OnLanguageChanged uses it to tell whether the
    /// status still shows the ready text.
    /// </summary>
    private string _readyText;
    private const string KofiUrl = "https://ko-fi.com/example-dev";
    private const string BitcoinAddress = "YOUR_BITCOIN_ADDRESS";

    public MainViewModel()
    {
        _services = AppServices.Current;

        Dashboard = new DashboardViewModel(_services);
        Sensors = new SensorsViewModel(_services);
        SystemInfo = new SystemInfoViewModel(_services);
        DiskHealth = new DiskHealthViewModel(_services);
        Benchmark = new BenchmarkViewModel();
        Diagnostic = new DiagnosticViewModel(_services);
        Network = new NetworkViewModel();
        Games = new GamesViewModel(_services);
        Stress = new StressViewModel(_services);
        Processes = new ProcessesViewModel();
        // Report gets the same Benchmark and Diagnostic instances that navigation shows, not new
        // copies.
        Report = new ReportViewModel(_services, Benchmark, Diagnostic);
        Settings = new SettingsViewModel(_services);
        MemTest = new MemTestViewModel();
        Drivers = new DriversViewModel();
        PowerFix = new PowerFixViewModel();
        Autostart = new AutostartViewModel();
        Timeline = new SystemTimelineViewModel();

        var loc = Localization.Instance;
        // Assigning the backing fields directly sets the initial values without raising
        // PropertyChanged during construction.
        _currentPageTitle = loc["page.dashboard"];
        _statusText = _readyText = loc["status.ready"];
        loc.LanguageChanged += OnLanguageChanged;

        NavigateCommand = new RelayCommand<string>(Navigate);
        RestartAsAdminCommand = new RelayCommand(() => AdminRights.RelaunchAsAdmin());
        OpenKofiCommand = new RelayCommand(() => OpenUrl(KofiUrl));
        CopyBitcoinCommand = new RelayCommand(CopyBitcoin);
        OpenSiteCommand = new RelayCommand(() => OpenUrl("https://mitezo.example"));

        // This goes through the generated property, so bindings see the dashboard as the first
        // page.
        CurrentPage = Dashboard;
    }

    public async Task InitializeAsync()
    {
        var loc = Localization.Instance;
        StatusText = loc["status.loading"];
        try
        {
            // Runs before the snapshot is read, so Dashboard and DiskHealth get whatever snapshot
            // is cached after this call.
            await SystemInfo.RefreshAsync();
            Dashboard.ApplySnapshot(_services.CachedSnapshot);
            DiskHealth.ApplySnapshot(_services.CachedSnapshot);
            _services.Polling.Start();
            StatusText = loc["status.monitoring"];
        }
        catch (Exception ex)
        {
            // Surface the real WMI/WinRing failure instead of a silent fallback.
            StatusText = "Partial init failure: " + ex.Message + " — some info requires admin rights.";
            // Keep whatever partial snapshot is cached so the UI doesn't blank out.
            Dashboard.ApplySnapshot(_services.CachedSnapshot);
            DiskHealth.ApplySnapshot(_services.CachedSnapshot);
            // Polling starts on both paths, so live monitoring continues after a partial failure.
            _services.Polling.Start();
        }
    }

    private void OnLanguageChanged()
    {
        var loc = Localization.Instance;
        // Built from the stored title key, so the current page's title follows the new language.
        CurrentPageTitle = loc[_currentPageKey];
        // Only a status that shows the English "Ready" or the ready text of the previous language is
        // replaced. Loading, monitoring and error texts keep their previous wording.
        if (StatusText == "Ready" || StatusText == _readyText)
            StatusText = loc["status.ready"];
        // This is updated only after the comparison. For example, if the previous language's ready
        // text is shown and the language changes, the status matches the old _readyText, is
        // replaced, and only then does _readyText take the new wording.
        _readyText = loc["status.ready"];
    }

    private void Navigate(string? key)
    {
        // Navigation keys differ from title keys, so "info" maps to "page.sysinfo". A null or
        // unknown key falls back to the dashboard.
        var (page, titleKey) = key switch
        {
            "dashboard" => ((object)Dashboard, "page.dashboard"),
            "sensors" => ((object)Sensors, "page.sensors"),
            "info" => ((object)SystemInfo, "page.sysinfo"),
            "disks" => ((object)DiskHealth, "page.disks"),
            "bench" => ((object)Benchmark, "page.benchmark"),
            "diag" => ((object)Diagnostic, "page.diagnostic"),
            "stress" => ((object)Stress, "page.stress"),
            "net" => ((object)Network, "page.network"),
            "games" => ((object)Games, "page.games"),
            "processes" => ((object)Processes, "page.processes"),
            "report" => ((object)Report, "page.report"),
            "settings" => ((object)Settings, "page.settings"),
            "memtest" => ((object)MemTest, "page.memtest"),
            "drivers" => ((object)Drivers, "page.drivers"),
            "power" => ((object)PowerFix, "page.power"),
            "autostart" => ((object)Autostart, "page.autostart"),
            "timeline" => ((object)Timeline, "page.timeline"),
            _ => ((object)Dashboard, "page.dashboard")
        };
        CurrentPage = page;
        // The key is stored together with the page, so a later language change re-translates the
        // title of this page.
        _currentPageKey = titleKey;
        CurrentPageTitle = Localization.Instance[titleKey];
    }

    private void CopyBitcoin()
    {
        try
        {
            // If the clipboard call throws, the status message and the modal window are skipped,
            // and the error text appears in the status bar.
            Clipboard.SetText(BitcoinAddress);
            StatusText = string.Format(Localization.Instance["app.btc_copied"], BitcoinAddress);
            BitcoinDonationWindow.ShowModal();
        }
        catch (Exception ex) { StatusText = Localization.Instance["status.error"] + ex.Message; }
    }

    private static void OpenUrl(string url)
    {
        // If the URL cannot be launched, the exception is swallowed and the user sees nothing.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch { }
    }
}
