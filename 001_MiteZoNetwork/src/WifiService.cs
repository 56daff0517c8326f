/*
 * Runs netsh to list the wireless interfaces and turns its "key: value" text into a WifiInfo
 * record. It returns null when no connected network with an SSID is found. GetConnectedAsync
 * drives the flow: RunAsync starts the process and collects its whole standard output, then Parse
 * builds a case-insensitive key map and derives the numbers and the band. Any exception on that
 * path, including cancellation through the token, is caught and becomes null.
 */
using System.Diagnostics;
using System.Runtime.Versioning;

namespace MiteZo.Network;

/// <summary>
/// Reads the active Wi-Fi connection via <c>netsh wlan show interfaces</c>.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WifiService
{
    /// <summary>
    /// Returns info about the active Wi-Fi connection, or null if not connected / Wi-Fi is off /
    /// no WLAN adapter exists. Never throws — on any error returns null.
    /// </summary>
    public static async Task<WifiInfo?> GetConnectedAsync(CancellationToken ct = default)
    {
        try
        {
            var output = await RunAsync("wlan show interfaces", ct);
            return Parse(output);
        }
#pragma warning disable CA1031
        catch
        {
            return null;
        }
#pragma warning restore CA1031
    }

    // Parses the "key: value" format emitted by netsh wlan show interfaces.
    private static WifiInfo? Parse(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return null;
        }

        // Keep the first occurrence of each key.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Splitting on '\n' leaves a trailing '\r' on Windows output, and the Trim on each line
        // removes it.
        foreach (var line in output.Split('\n'))
        {
            var trimmed = line.Trim();
            // Only the first colon splits a line, so "BSSID : aa:bb:cc" keeps every later colon in
            // the value; lines with no colon or a leading colon are skipped.
            var sep = trimmed.IndexOf(':');
            if (sep <= 0)
            {
                continue;
            }

            var key = trimmed[..sep].Trim();
            var val = trimmed[(sep + 1)..].Trim();
            if (key.Length > 0 && val.Length > 0 && !dict.ContainsKey(key))
            {
                dict[key] = val;
            }
        }

        // A missing State key, as when no adapter is listed, or any state other than connected
        // gives null.
        if (!dict.TryGetValue("State", out var state))
        {
            return null;
        }

        if (!state.Equals("connected", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (!dict.TryGetValue("SSID", out var ssid) || string.IsNullOrWhiteSpace(ssid))
        {
            return null;
        }

        // A missing or unparsable field leaves its value at 0; Signal "87%" becomes 87 once the
        // percent sign is trimmed.
        int.TryParse(dict.GetValueOrDefault("Channel", "0"), out var channel);
        int.TryParse(dict.GetValueOrDefault("Signal", "0").TrimEnd('%'), out var signal);
        double.TryParse(
            dict.GetValueOrDefault("Receive rate (Mbps)", "0"),
            out var rxMbps);
        double.TryParse(
            dict.GetValueOrDefault("Transmit rate (Mbps)", "0"),
            out var txMbps);

        var radioType = dict.GetValueOrDefault("Radio type", "");
        string band;
        // The radio type is checked first, so a 6 GHz link wins over the channel rule; otherwise
        // channel 36 gives "5 GHz", channel 6 gives "2.4 GHz", and channel 0 gives a dash.
        if (radioType.Contains("6GHz", StringComparison.OrdinalIgnoreCase) ||
            radioType.Contains("6 GHz", StringComparison.OrdinalIgnoreCase))
        {
            band = "6 GHz";
        }
        else if (channel > 14)
        {
            band = "5 GHz";
        }
        else if (channel > 0)
        {
            band = "2.4 GHz";
        }
        else
        {
            band = "—";
        }

        return new WifiInfo(
            AdapterName: dict.GetValueOrDefault("Name", ""),
            Ssid: ssid,
            Bssid: dict.GetValueOrDefault("BSSID", ""),
            RadioType: radioType,
            Authentication: dict.GetValueOrDefault("Authentication", ""),
            Channel: channel,
            Band: band,
            SignalPercent: signal,
            ReceiveMbps: rxMbps,
            TransmitMbps: txMbps);
    }

    private static async Task<string> RunAsync(string arguments, CancellationToken ct)
    {
        var psi = new ProcessStartInfo("netsh", arguments)
        {
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        // A null from Process.Start becomes an exception, which GetConnectedAsync turns into null.
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("netsh not found");
        // Reading all output before waiting for exit keeps a full pipe buffer from stalling the
        // child process.
        var output = await p.StandardOutput.ReadToEndAsync(ct);
        await p.WaitForExitAsync(ct);
        return output;
    }
}
