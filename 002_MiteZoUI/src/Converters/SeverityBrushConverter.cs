/*
 * Binding converters. One picks a theme brush for a diagnostic severity; the others turn a bool,
 * or a value that may be empty, into Visibility. Brushes are looked up by key in the application
 * resources on every Convert call, so they follow the dictionaries loaded at that moment. The
 * Visibility converters also expose a shared static Instance for use from code or markup.
 */
using System;
using System.Globalization;
using System.Runtime.Versioning;
using System.Windows.Data;
using System.Windows.Media;
using MiteZo.Core.Models;
using MiteZo.UI.Services;

namespace MiteZo.UI.Converters;

/// <summary>
/// Maps DiagnosticSeverity → SolidColorBrush from theme resources. Lets badges
/// show severity as colour without per-call inline brushes.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SeverityBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null, or any value that is not a DiagnosticSeverity, gets the muted foreground brush.
        if (value is not DiagnosticSeverity severity)
            return System.Windows.Application.Current.Resources["FgMuted"]!;

        // Any severity value other than Critical, Warning and Info falls through to the Ok brush.
        return severity switch
        {
            DiagnosticSeverity.Critical => System.Windows.Application.Current.Resources["Crit"]!,
            DiagnosticSeverity.Warning  => System.Windows.Application.Current.Resources["Warn"]!,
            DiagnosticSeverity.Info     => System.Windows.Application.Current.Resources["Accent"]!,
            _                           => System.Windows.Application.Current.Resources["Ok"]!
        };
    }

    /// <summary>
    /// The conversion is one-way; Binding.DoNothing leaves the source property unchanged.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>bool → System.Windows.Visibility.</summary>
[SupportedOSPlatform("windows")]
public sealed class BoolToVis : IValueConverter
{
    public static readonly BoolToVis Instance = new();

    /// <summary>
    /// Only a boxed true gives Visible; false, null and non-bool values all give Collapsed.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool b && b ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    /// <summary>
    /// Visible maps back to true; Hidden, Collapsed and any other value map to false.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is System.Windows.Visibility v && v == System.Windows.Visibility.Visible;
}

/// <summary>bool → Visibility, inverted (true → Collapsed).</summary>
[SupportedOSPlatform("windows")]
public sealed class InverseBoolToVis : IValueConverter
{
    public static readonly InverseBoolToVis Instance = new();

    /// <summary>
    /// This is the mirror of BoolToVis: only a boxed true collapses, so null or a non-bool value
    /// stays Visible.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool b && b ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is System.Windows.Visibility v && v == System.Windows.Visibility.Collapsed;
}

/// <summary>object → Visibility (null or blank string = Collapsed, otherwise Visible).</summary>
[SupportedOSPlatform("windows")]
public sealed class NullToVis : IValueConverter
{
    public static readonly NullToVis Instance = new();

    /// <summary>
    /// A string of only whitespace counts as empty and collapses. Any non-string object, including
    /// false or 0, gives Visible.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is null || (value is string s && string.IsNullOrWhiteSpace(s))
           ? System.Windows.Visibility.Collapsed
           : System.Windows.Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
