using System.Runtime.Versioning;
using System.Security;
using Microsoft.Win32;
using MiteZo.Core.Models;

namespace MiteZo.Diagnose.Startup;

/// <summary>
/// Lists and changes the Run entries of the current user and the machine and the shortcuts in both
/// Startup folders. Enabled state lives where Task Manager keeps it, under StartupApproved: a binary
/// value named like the entry whose first byte is even (2, 6) when enabled and odd (3) when
/// disabled; no value means enabled. For folder entries Command is the shortcut's path.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AutostartService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved";

    public IReadOnlyList<AutostartEntry> GetAll()
    {
        var list = new List<AutostartEntry>();
        ReadRunKey(Registry.CurrentUser, AutostartSource.RegistryCurrentUser, list);
        ReadRunKey(Registry.LocalMachine, AutostartSource.RegistryLocalMachine, list);
        ReadFolder(Environment.GetFolderPath(Environment.SpecialFolder.Startup), AutostartSource.StartupFolderUser, list);
        ReadFolder(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), AutostartSource.StartupFolderCommon, list);
        return list;
    }

    public bool SetEnabled(AutostartEntry entry, bool enabled)
    {
        try
        {
            using var key = Root(entry.Source).CreateSubKey(ApprovedPath(entry.Source), writable: true);
            // 12 bytes as Windows writes them: state byte, three zero bytes, then the FILETIME of
            // when the entry was disabled (zero when enabled).
            var data = new byte[12];
            data[0] = enabled ? (byte)2 : (byte)3;
            if (!enabled) BitConverter.TryWriteBytes(data.AsSpan(4), DateTime.UtcNow.ToFileTimeUtc());
            key.SetValue(ApprovedName(entry), data, RegistryValueKind.Binary);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
        {
            return false;
        }
    }

    public bool Delete(AutostartEntry entry)
    {
        try
        {
            if (IsFolder(entry.Source))
            {
                File.Delete(entry.Command);
                return true;
            }
            using var key = Root(entry.Source).OpenSubKey(RunKey, writable: true);
            if (key is null) return false;
            key.DeleteValue(entry.Name, throwOnMissingValue: false);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
        {
            return false;
        }
    }

    private static void ReadRunKey(RegistryKey root, AutostartSource source, List<AutostartEntry> list)
    {
        using var run = root.OpenSubKey(RunKey);
        if (run is null) return;
        using var approved = root.OpenSubKey(ApprovedPath(source));
        foreach (var name in run.GetValueNames())
            list.Add(new AutostartEntry(name, run.GetValue(name)?.ToString() ?? "", source, IsEnabled(approved, name)));
    }

    private static void ReadFolder(string folder, AutostartSource source, List<AutostartEntry> list)
    {
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
        using var approved = Root(source).OpenSubKey(ApprovedPath(source));
        foreach (var file in Directory.GetFiles(folder))
        {
            var fileName = Path.GetFileName(file);
            // Explorer's folder settings file, not a startup item.
            if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
            list.Add(new AutostartEntry(Path.GetFileNameWithoutExtension(file), file, source, IsEnabled(approved, fileName)));
        }
    }

    private static bool IsEnabled(RegistryKey? approved, string valueName) =>
        approved?.GetValue(valueName) is not byte[] { Length: > 0 } data || (data[0] & 1) == 0;

    private static bool IsFolder(AutostartSource source) =>
        source is AutostartSource.StartupFolderUser or AutostartSource.StartupFolderCommon;

    private static RegistryKey Root(AutostartSource source) =>
        source is AutostartSource.RegistryCurrentUser or AutostartSource.StartupFolderUser ? Registry.CurrentUser : Registry.LocalMachine;

    private static string ApprovedPath(AutostartSource source) =>
        ApprovedKey + (IsFolder(source) ? @"\StartupFolder" : @"\Run");

    private static string ApprovedName(AutostartEntry entry) =>
        IsFolder(entry.Source) ? Path.GetFileName(entry.Command) : entry.Name;
}
