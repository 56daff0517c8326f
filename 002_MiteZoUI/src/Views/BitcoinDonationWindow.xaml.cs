using System.Runtime.Versioning;
using System.Windows;

namespace MiteZo.UI.Views;

/// <summary>Thank-you dialog shown after the Bitcoin address was copied.</summary>
[SupportedOSPlatform("windows")]
public partial class BitcoinDonationWindow : Window
{
    public BitcoinDonationWindow() => InitializeComponent();

    /// <summary>Shows the dialog over the main window; its Close button is the cancel button and ends it.</summary>
    public static void ShowModal()
    {
        new BitcoinDonationWindow { Owner = Application.Current.MainWindow }.ShowDialog();
    }
}
