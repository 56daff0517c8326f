/*
 * Code-behind for a set of WPF views, most of which only load their XAML. DiagnosticView opens
 * clicked links in the default browser. ProcessesView sets localized grid column headers when it
 * loads and again whenever the language changes. StressView draws the view model's temperature and
 * clock histories as two polylines on a canvas. It rebuilds the chart whenever the data context,
 * the canvas size or either history collection changes.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.Versioning;
using System.Windows.Shapes;
using MiteZo.UI.ViewModels;

namespace MiteZo.UI.Views;

[SupportedOSPlatform("windows")]
public partial class DiagnosticView : UserControl
{
    public DiagnosticView() => InitializeComponent();

    // Opens a recommended product's link in the default browser.
    private void OnRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // UseShellExecute hands the URL to the shell, which opens it with the default handler; any
        // launch failure is swallowed so a bad link cannot crash the view.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = e.Uri.AbsoluteUri, UseShellExecute = true }); }
        catch { }
        // Marked handled even when the launch fails, so the event stops here.
        e.Handled = true;
    }
}

[SupportedOSPlatform("windows")]
public partial class DiskHealthView : UserControl
{
    public DiskHealthView() => InitializeComponent();
}

[SupportedOSPlatform("windows")]
public partial class DriversView : UserControl
{
    public DriversView() => InitializeComponent();
}

[SupportedOSPlatform("windows")]
public partial class GamesView : UserControl
{
    public GamesView() => InitializeComponent();
}

[SupportedOSPlatform("windows")]
public partial class MemTestView : UserControl
{
    public MemTestView() => InitializeComponent();
}

[SupportedOSPlatform("windows")]
public partial class NetworkView : UserControl
{
    public NetworkView() => InitializeComponent();
}

[SupportedOSPlatform("windows")]
public partial class PowerFixView : UserControl
{
    public PowerFixView() => InitializeComponent();
}

[SupportedOSPlatform("windows")]
public partial class ProcessesView : UserControl
{
    public ProcessesView()
    {
        InitializeComponent();
        // Headers are applied on Loaded so they are set once the view has loaded.
        Loaded += (_, _) => ApplyHeaders();
        // Dispatcher.Invoke runs the header update on the UI thread, whichever thread raises
        // LanguageChanged.
        MiteZo.UI.Services.Localization.Instance.LanguageChanged += () =>
            Dispatcher.Invoke(ApplyHeaders);
    }

    private void ApplyHeaders()
    {
        var L = MiteZo.UI.Services.Localization.Instance;
        // Headers are applied only when the grid has at least seven columns; columns 0 and 2 keep
        // their XAML headers.
        if (ProcGrid.Columns.Count < 7) return;
        ProcGrid.Columns[1].Header = L["proc.col_name"];
        ProcGrid.Columns[3].Header = L["proc.col_memory"];
        ProcGrid.Columns[4].Header = L["proc.col_threads"];
        ProcGrid.Columns[5].Header = L["proc.col_started"];
        ProcGrid.Columns[6].Header = L["proc.col_path"];
    }
}

[SupportedOSPlatform("windows")]
public partial class ReportView : UserControl
{
    public ReportView() => InitializeComponent();
}

[SupportedOSPlatform("windows")]
public partial class SensorsView : UserControl
{
    public SensorsView() => InitializeComponent();
}

[SupportedOSPlatform("windows")]
public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();
}

[SupportedOSPlatform("windows")]
public partial class StressView : UserControl
{
    public StressView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        SizeChanged        += (_, _) => Redraw();
    }

    private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the old model stops its history updates from triggering redraws once it
        // is no longer shown.
        if (e.OldValue is StressViewModel old)
        {
            old.TempHistory.CollectionChanged  -= OnHistoryChanged;
            old.ClockHistory.CollectionChanged -= OnHistoryChanged;
        }
        if (e.NewValue is StressViewModel vm)
        {
            vm.TempHistory.CollectionChanged  += OnHistoryChanged;
            vm.ClockHistory.CollectionChanged += OnHistoryChanged;
        }
        Redraw();
    }

    private void OnHistoryChanged(
        object? sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        Redraw();
    }

    private void Redraw()
    {
        var vm = DataContext as StressViewModel;
        if (vm is null) return;
        if (ChartCanvas is null) return;

        // Every redraw rebuilds the chart from scratch, so stale lines never pile up.
        ChartCanvas.Children.Clear();

        double w = ChartCanvas.ActualWidth;
        double h = ChartCanvas.ActualHeight;
        // Skips drawing while the canvas is tiny or not yet laid out, when its actual size may
        // still be 0.
        if (w < 10 || h < 10) return;

        // Each series has its own fixed range on the same vertical axis, so the two lines are
        // scaled independently.
        DrawSeries(vm.TempHistory,  w, h, yMin: 30, yMax: 100,
                   stroke: (Brush)FindResource("Accent"));
        DrawSeries(vm.ClockHistory, w, h, yMin: 800, yMax: 6000,
                   stroke: (Brush)FindResource("Warn"));

        var label = new TextBlock
        {
            Text = MiteZo.UI.Services.Localization.Instance["stress.chart_label"],
            FontSize = 10,
            Foreground = (Brush)FindResource("FgMuted"),
        };
        Canvas.SetLeft(label, 4);
        Canvas.SetTop(label, 4);
        ChartCanvas.Children.Add(label);
    }

    private void DrawSeries(
        System.Collections.ObjectModel.ObservableCollection<double> data,
        double w, double h,
        double yMin, double yMax,
        Brush stroke)
    {
        // A line needs two points, and this check also keeps the divisor count - 1 from being
        // zero.
        if (data.Count < 2) return;

        var poly = new Polyline
        {
            Stroke          = stroke,
            StrokeThickness = 1.6,
            StrokeLineJoin  = System.Windows.Media.PenLineJoin.Round,
        };

        int count = data.Count;
        for (int i = 0; i < count; i++)
        {
            // Points are spread evenly across the full width, e.g. with count 5 and w 400, i = 2
            // gives x = 200.
            double x  = (i / (double)(count - 1)) * w;
            double v  = System.Math.Clamp(data[i], yMin, yMax);
            double yn = (v - yMin) / (yMax - yMin);
            // Canvas y grows downward, so the value is flipped. For temperature 65, yn is (65 -
            // 30) / 70 = 0.5, so with h = 200 the point is at y = 100. A reading of 120 is clamped
            // to 100 and lands at y = 0.
            double y  = h - (yn * h);
            poly.Points.Add(new System.Windows.Point(x, y));
        }

        ChartCanvas.Children.Add(poly);
    }
}
