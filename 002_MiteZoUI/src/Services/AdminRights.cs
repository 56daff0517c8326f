using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace MiteZo.UI.Services;

[SupportedOSPlatform("windows")]
public static class AdminRights
{
    public static bool IsElevated
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>Starts this program again through the UAC prompt and closes this instance; a declined prompt keeps it running.</summary>
    public static void RelaunchAsAdmin()
    {
        try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" });
            System.Windows.Application.Current.Shutdown();
        }
        catch { }
    }
}
