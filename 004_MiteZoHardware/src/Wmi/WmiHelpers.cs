using System.Management;
using System.Runtime.Versioning;

namespace MiteZo.Hardware.Wmi;

/// <summary>
/// Thin WMI query helpers. The searcher and its result collection are disposed
/// once the query sequence has been fully enumerated or its enumerator disposed.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WmiHelpers
{
    /// <summary>
    /// Executes a WQL query and yields each ManagementObject in a using-scoped manner.
    /// The consumer should enumerate the whole sequence (or Dispose the enumerator)
    /// to guarantee the searcher and result collection are cleaned up.
    /// </summary>
    public static IEnumerable<ManagementObject> Query(string wql, string scope = @"\\.\root\cimv2")
    {
        // The iterator is deferred, so no query runs until enumeration starts. Disposal follows
        // the enumerator, not this call.
        using var searcher = new ManagementObjectSearcher(scope, wql);
        using var collection = searcher.Get();
        foreach (var obj in collection)
            yield return (ManagementObject)obj;
    }

    public static string Str(this ManagementBaseObject mo, string name)
    {
        // A missing or unreadable property gives an empty string. Values are trimmed.
        try { return mo[name]?.ToString()?.Trim() ?? string.Empty; }
        catch { return string.Empty; }
    }

    public static uint UInt32(this ManagementBaseObject mo, string name)
    {
        try
        {
            var raw = mo[name];
            // Null and unconvertible values both give 0, so a zero cannot be told apart from an
            // absent property.
            return raw is null ? 0 : Convert.ToUInt32(raw);
        }
        catch { return 0; }
    }

    public static ulong UInt64(this ManagementBaseObject mo, string name)
    {
        try
        {
            var raw = mo[name];
            return raw is null ? 0UL : Convert.ToUInt64(raw);
        }
        catch { return 0UL; }
    }

    public static bool Bool(this ManagementBaseObject mo, string name)
    {
        try
        {
            var raw = mo[name];
            // A null value gives false.
            return raw is not null && Convert.ToBoolean(raw);
        }
        catch { return false; }
    }

    public static string[] StrArray(this ManagementBaseObject mo, string name)
    {
        try
        {
            // Anything other than a string array, including null, gives an empty array.
            return mo[name] is string[] arr ? arr : [];
        }
        catch { return []; }
    }
}
