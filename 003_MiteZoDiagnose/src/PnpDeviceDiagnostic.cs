/*
 * Runs one WMI query for Plug and Play devices whose ConfigManagerErrorCode is non-zero, drops the
 * ignored codes, and classifies each remaining device through Map into an error or a warning
 * count. Up to four device lines are kept for the description, and any devices beyond those are
 * reported only as a count through the warn.desc format string. When it returns, the list holds
 * exactly one finding: the Info "ok" finding, one summary finding that is Error if any device
 * mapped to Error, or an Unknown finding carrying the exception message. Cancellation is checked
 * per device and rethrown instead of becoming a finding.
 */
using System.Management;
using System.Runtime.Versioning;
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;
using MiteZo.Core.Util;

namespace MiteZo.Diagnose;

/// <summary>
/// Queries Win32_PnPEntity for any device reporting a non-zero ConfigManagerErrorCode
/// (Error 28 = missing driver, 31 = driver issues, 43 = device cannot start, etc.).
/// Codes 22 (disabled) and 45 (not connected) are skipped.
///
/// Surfaces a finding regardless so users can see "no problem devices" as a
/// distinct finding from "we couldn't query WMI".
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class PnpDeviceDiagnostic : IDiagnostic
{
    public DiagnosticCategory Category => DiagnosticCategory.PnpDevice;
    public string DisplayName => Strings.T("diag.name.pnp");

    public Task<IReadOnlyList<DiagnosticFinding>> RunAsync(
        SystemSnapshot snapshot,
        IReadOnlyList<SensorReading> sensors,
        CancellationToken ct = default)
    {
        var findings = new List<DiagnosticFinding>();
        try
        {
            // The WHERE clause filters inside WMI, so only devices with a problem code are
            // enumerated here.
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, ConfigManagerErrorCode, DeviceID FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0");
            int disabledCount = 0;
            int errorCount = 0;
            var descriptions = new List<string>(4);

            using var results = searcher.Get();
            // Each returned ManagementObject is disposed by the using block below, even when its
            // code is skipped.
            foreach (ManagementObject mo in results)
            {
                ct.ThrowIfCancellationRequested();
                using (mo)
                {
                    // A missing property falls back to 0 and is then skipped by the pattern below.
                    uint code = Convert.ToUInt32(mo["ConfigManagerErrorCode"] ?? 0u);
                    // Code 22 = CM_PROB_DEVICE_DISABLED is the typical BIOS-disabled marker.
                    // Code 45 = "currently not connected" — typically internal disk slots
                    // empty. Both reduce noise on stock laptops.
                    if (code is 0 or 22 or 45) continue;
                    string name = mo["Name"]?.ToString() ?? Strings.T("diag.pnp.unknown");
                    var (severity, recommendation) = Map(code);
                    // Map only ever yields Error or Warning, so every device that gets this far
                    // lands in exactly one counter, and total equals the number of devices not
                    // skipped.
                    if (severity == DiagnosticSeverity.Error) errorCount++;
                    else if (severity == DiagnosticSeverity.Warning) disabledCount++;

                    // The cap keeps the description short. With six devices, four lines are kept
                    // and warn.desc is given the remaining 2.
                    if (descriptions.Count < 4)
                        descriptions.Add($"• {name} — Code {code} ({recommendation})");
                }
            }

            int total = errorCount + disabledCount;
            if (total == 0)
            {
                findings.Add(new DiagnosticFinding(
                    Category, DiagnosticSeverity.Info,
                    Strings.T("diag.pnp.ok.title"),
                    Strings.T("diag.pnp.ok.desc")));
            }
            else
            {
                // A single Error device makes the whole finding Error, whatever the number of
                // warnings.
                var sev = errorCount > 0 ? DiagnosticSeverity.Error : DiagnosticSeverity.Warning;
                // The "and N more" format is used only when lines were dropped; otherwise the
                // joined device lines form the description.
                findings.Add(new DiagnosticFinding(
                    Category, sev,
                    string.Format(Strings.T("diag.pnp.warn.title"), total),
                    total > descriptions.Count
                      ? string.Format(Strings.T("diag.pnp.warn.desc"), string.Join("\n", descriptions), total - descriptions.Count)
                      : string.Join("\n", descriptions),
                    Recommendation: Strings.T("diag.pnp.warn.rec")));
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Any failure, such as WMI being unavailable, becomes an Unknown finding, which keeps
            // it apart from the "no problem devices" result.
            findings.Add(new DiagnosticFinding(
                Category, DiagnosticSeverity.Unknown,
                Strings.T("diag.pnp.error.title"),
                ex.Message));
        }
        return Task.FromResult<IReadOnlyList<DiagnosticFinding>>(findings);
    }

    /// <summary>
    /// Codes not listed fall to Warning with generic text. The severity decides which counter grows
    /// and the overall severity, while the text is shown in parentheses on the device line.
    /// </summary>
    private static (DiagnosticSeverity, string) Map(uint code) => code switch
    {
        1  => (DiagnosticSeverity.Warning, Strings.T("diag.pnp.code.1")),
        3  => (DiagnosticSeverity.Warning, Strings.T("diag.pnp.code.3")),
        10 => (DiagnosticSeverity.Error,   Strings.T("diag.pnp.code.10")),
        12 => (DiagnosticSeverity.Warning, Strings.T("diag.pnp.code.12")),
        14 => (DiagnosticSeverity.Error,   Strings.T("diag.pnp.code.14")),
        18 => (DiagnosticSeverity.Warning, Strings.T("diag.pnp.code.18")),
        19 => (DiagnosticSeverity.Warning, Strings.T("diag.pnp.code.19")),
        21 => (DiagnosticSeverity.Warning, Strings.T("diag.pnp.code.21")),
        24 => (DiagnosticSeverity.Warning, Strings.T("diag.pnp.code.24")),
        28 => (DiagnosticSeverity.Warning, Strings.T("diag.pnp.code.28")),
        29 => (DiagnosticSeverity.Warning, Strings.T("diag.pnp.code.29")),
        31 => (DiagnosticSeverity.Error,   Strings.T("diag.pnp.code.31")),
        37 => (DiagnosticSeverity.Error,   Strings.T("diag.pnp.code.37")),
        39 => (DiagnosticSeverity.Error,   Strings.T("diag.pnp.code.39")),
        43 => (DiagnosticSeverity.Error,   Strings.T("diag.pnp.code.43")),
        48 => (DiagnosticSeverity.Error,   Strings.T("diag.pnp.code.48")),
        52 => (DiagnosticSeverity.Error,   Strings.T("diag.pnp.code.52")),
        _  => (DiagnosticSeverity.Warning, Strings.T("diag.pnp.code.other")),
    };
}
