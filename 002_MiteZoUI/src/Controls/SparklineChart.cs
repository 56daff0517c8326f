/*
 * Draws a numeric series as a single polyline that fills the canvas. A change to Values or Stroke,
 * a resize, or loading calls Redraw. Redraw clears the children and rebuilds the line from the
 * current ActualWidth and ActualHeight. The bound collection is enumerated again on each redraw,
 * so changing the items inside the same collection triggers nothing until one of those events
 * fires.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MiteZo.UI.Controls;

/// <summary>
/// Lightweight polyline chart. Auto-scales to the range of values in the series and
/// draws a line in the bound brush. No animations, no axis labels.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SparklineChart : Canvas
{
    public static readonly DependencyProperty ValuesProperty =
        DependencyProperty.Register(nameof(Values), typeof(IEnumerable), typeof(SparklineChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnChanged));

    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(SparklineChart),
            new FrameworkPropertyMetadata(Brushes.DeepSkyBlue, FrameworkPropertyMetadataOptions.AffectsRender, OnChanged));

    public IEnumerable? Values
    {
        get => (IEnumerable?)GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public Brush? Stroke
    {
        get => (Brush?)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    public SparklineChart()
    {
        ClipToBounds = true;
        SizeChanged += (_, _) => Redraw();
        Loaded += (_, _) => Redraw();
    }

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((SparklineChart)d).Redraw();
    }

    private void Redraw()
    {
        Children.Clear();

        double w = ActualWidth;
        double h = ActualHeight;
        // If the canvas is under 4 px either way or nothing is bound, it stays empty, because
        // Children was already cleared.
        if (w < 4 || h < 4) return;
        if (Values is null) return;

        var pts = new List<double>();
        foreach (var raw in Values)
        {
            switch (raw)
            {
                case double d: pts.Add(d); break;
                case IConvertible c: pts.Add(c.ToDouble(null)); break;
            }
        }
        if (pts.Count < 2) return;

        var min = pts.Min();
        var max = pts.Max();
        // The padding keeps the line off the top and bottom edges. For values 20..60 the pad is 40
        // × 0.15 = 6, so lo is 14 and hi is 66. When max − min is below 1, a flat series included,
        // the pad is a fixed 1, so span is never zero.
        var range = max - min < 1 ? 1 : (max - min) * 0.15; // pad top/bottom
        var lo = min - range;
        var hi = max + range;
        var span = hi - lo;

        var line = new Polyline
        {
            Stroke = Stroke,
            StrokeThickness = 1.6,
            StrokeLineJoin = PenLineJoin.Round
        };

        // There are at least two points here, so the divisor is not zero; the first point sits at
        // x 0 and the last at x w. Y is flipped because canvas y grows downward. With lo 14, span
        // 52 and h 52, the value 20 gives y = 52 − (6/52)·52 = 46.
        double step = w / (pts.Count - 1);
        for (int i = 0; i < pts.Count; i++)
        {
            double x = i * step;
            double y = h - ((pts[i] - lo) / span) * h;
            line.Points.Add(new Point(x, y));
        }

        Children.Add(line);
    }
}
