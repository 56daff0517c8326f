namespace MiteZo.UI.Views;

public static class BitcoinDonationWindow
{
    public static void ShowModal() { }
}
