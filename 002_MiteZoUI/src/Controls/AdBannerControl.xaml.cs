using System;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace MiteZo.UI.Controls;

/// <summary>
/// Banner hosted in a WebView2 with its own user-data folder. Pop-up windows
/// requested by the page are suppressed.
/// </summary>
[SupportedOSPlatform("windows")]
public partial class AdBannerControl : UserControl
{
    private const string AdUrl = "about:blank";

    public AdBannerControl()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Async void event handler, so an exception from environment creation or navigation is not
    /// caught here. It runs once: a later Loaded finds the view already set up.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        Loaded -= OnLoaded;
        // The banner uses its own WebView2 profile folder under
        // LocalApplicationData/MiteZo/WebView2/AdBanner.
        var cacheRoot = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MiteZo", "WebView2", "AdBanner");

        var env = await CoreWebView2Environment.CreateAsync(userDataFolder: cacheRoot);
        await AdWebView.EnsureCoreWebView2Async(env);

        // Marking the request handled stops WebView2 from opening a new window for pop-ups.
        AdWebView.CoreWebView2.NewWindowRequested += (_, ev) => ev.Handled = true;

        AdWebView.Source = new Uri(AdUrl);
    }
}
