/*
 * Turns byte counts into readable strings with binary (1024-step) units.
 */
namespace MiteZo.Core.Util;

public static class ByteFormat
{
    private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB", "PB" };

    public static string Human(ulong bytes, int decimals = 2)
    {
        if (bytes == 0) return "0 B";
        double f = bytes;
        int k = 0;
        // Example: 1536 becomes 1.5 after one division, so the result is "1.50 KB"; the loop stops
        // at PB.
        while (f >= 1024 && k < Units.Length - 1) { f /= 1024; k++; }
        return f.ToString($"F{decimals}") + " " + Units[k];
    }

    public static string Human(long bytes, int decimals = 2)
        => bytes < 0 ? "—" : Human((ulong)bytes, decimals);
}
