/*
 * Converters that turn a compatibility verdict into a theme brush or a star label, plus one that
 * translates string keys. All three are one-way, because ConvertBack returns Binding.DoNothing.
 * Brushes are read from the application resources at conversion time.
 */
using System;
using System.Globalization;
using System.Runtime.Versioning;
using System.Windows.Data;
using System.Windows.Media;
using MiteZo.Core.Models;
using MiteZo.UI.Services;
using SystemBrush = System.Windows.Media.Brush;

namespace MiteZo.UI.Converters;

/// <summary>CompatibilityVerdict → SolidColorBrush per theme palette.</summary>
[SupportedOSPlatform("windows")]
public sealed class VerdictBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Input that is not a verdict, and any verdict outside the four named cases, both get the
        // muted brush and look neutral.
        if (value is not CompatibilityVerdict verdict)
            return System.Windows.Application.Current.Resources["FgMuted"]!;
        return verdict switch
        {
            CompatibilityVerdict.Excellent => System.Windows.Application.Current.Resources["Ok"]!,
            CompatibilityVerdict.Recommended => System.Windows.Application.Current.Resources["Accent"]!,
            CompatibilityVerdict.Minimum   => System.Windows.Application.Current.Resources["Warn"]!,
            CompatibilityVerdict.Below     => System.Windows.Application.Current.Resources["Crit"]!,
            _                              => System.Windows.Application.Current.Resources["FgMuted"]!
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>CompatibilityVerdict → short text.</summary>
[SupportedOSPlatform("windows")]
public sealed class VerdictLabelConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null or a non-verdict gives an empty string, which leaves the label blank. A verdict
        // outside the named cases gives X instead.
        if (value is not CompatibilityVerdict verdict) return string.Empty;
        // The labels run from three stars down to one as the verdict drops, and Below gets an
        // exclamation mark.
        return verdict switch
        {
            CompatibilityVerdict.Excellent => "★★★",
            CompatibilityVerdict.Recommended => "★★",
            CompatibilityVerdict.Minimum   => "★",
            CompatibilityVerdict.Below     => "!",
            _                              => "X"
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>
/// Looks up a bound string as a translation key in Localization.Instance;
/// other values pass through unchanged.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class TranslateConverter : IValueConverter
{
    public static readonly TranslateConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null or whitespace-only strings are not looked up. A blank string is returned as it is,
        // null becomes an empty string, and non-string values such as numbers pass through
        // unchanged.
        return value is string key && !string.IsNullOrWhiteSpace(key)
            ? Localization.Instance[key]
            : value ?? string.Empty;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
