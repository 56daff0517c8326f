/*
 * Polls a hardware monitor on a background-priority dispatcher timer, storing each read as Latest
 * and raising Updated with it. Start starts the monitor and timer and reads once straight away;
 * Stop pauses only the timer; Dispose ends polling for good. A failed read is swallowed, so Latest
 * keeps its previous value.
 */
using System.Runtime.Versioning;
using System.Windows.Threading;
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;

namespace MiteZo.UI.Services;

[SupportedOSPlatform("windows")]
public sealed class SensorPollingService : IDisposable
{
    private readonly IHardwareMonitor _monitor;
    private readonly DispatcherTimer _timer;
    private bool _disposed;

    public event Action<IReadOnlyList<SensorReading>>? Updated;

    public TimeSpan Interval { get => _timer.Interval; set => _timer.Interval = value; }
    public IReadOnlyList<SensorReading> Latest { get; private set; } = Array.Empty<SensorReading>();

    public SensorPollingService(IHardwareMonitor monitor, TimeSpan? interval = null)
    {
        _monitor = monitor;
        // The timer ticks on the creating thread's dispatcher, so Updated handlers run there; the
        // interval defaults to one second.
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = interval ?? TimeSpan.FromSeconds(1)
        };
        _timer.Tick += OnTick;
    }

    public void Start()
    {
        _monitor.Start();
        _timer.Start();
        // Seed the first value immediately so UI doesn't show "--" at startup.
        OnTick(null, EventArgs.Empty);
    }

    /// <summary>
    /// The monitor keeps running, and a later Start calls its Start again.
    /// </summary>
    public void Stop() => _timer.Stop();

    private void OnTick(object? sender, EventArgs e)
    {
        // Also blocks the direct call from Start once disposed.
        if (_disposed) return;
        try
        {
            var readings = _monitor.Read();
            Latest = readings;
            Updated?.Invoke(readings);
        }
        catch (Exception) { /* outer guard */ }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        _timer.Tick -= OnTick;
    }
}
