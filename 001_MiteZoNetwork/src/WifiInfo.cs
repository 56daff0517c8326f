namespace MiteZo.Network;

/// <summary>
/// Current 802.11 link.
/// </summary>
public sealed record WifiInfo(
    string AdapterName,
    string Ssid,
    string Bssid,
    string RadioType,
    string Authentication,
    int Channel,
    string Band,
    int SignalPercent,
    double ReceiveMbps,
    double TransmitMbps);
