/*
 * Reads the Uninstall subkeys of HKLM in both its 64- and 32-bit registry views and of HKCU. It
 * returns one RawApp per subkey that NotAnApp accepts and that is not a system component. Exe and
 * icon both come from the DisplayIcon string, and the subkey name becomes SourceId.
 */
using Microsoft.Win32;

namespace Sellavia.Discovery;

/// <summary>The Uninstall registry keys: the machine's (64- and 32-bit views) and this user's.</summary>
internal static class UninstallReader
{
    private const string Key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    public static IEnumerable<RawApp> Read()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("the Uninstall keys are in the Windows registry");
        var apps = new List<RawApp>();
        foreach (var (hive, view) in new[] { (RegistryHive.LocalMachine, RegistryView.Registry64), (RegistryHive.LocalMachine, RegistryView.Registry32), (RegistryHive.CurrentUser, RegistryView.Default) })
        {
            // A hive or view without the key gives null and is skipped; on 32-bit Windows both
            // HKLM views open the same key, so its entries are read twice.
            using var root = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(Key);
            if (root is null) continue;
            foreach (var id in root.GetSubKeyNames())
            {
                using var entry = root.OpenSubKey(id);
                // An entry needs a non-empty string DisplayName. For SystemComponent, a DWORD
                // reads back as a boxed int, so only a DWORD of 1 skips the entry.
                if (entry?.GetValue("DisplayName") is not string { Length: > 0 } name) continue;
                // system components are parts of Windows or of another product, not apps of their own
                if (entry.GetValue("SystemComponent") is 1) continue;
                var icon = entry.GetValue("DisplayIcon") as string ?? "";
                var exe = PathUtil.ExeFromIconSpec(icon);
                if (NotAnApp.ByName(name) || NotAnApp.ByExe(exe)) continue;
                apps.Add(new RawApp
                {
                    Source = "uninstall",
                    Name = name,
                    Publisher = entry.GetValue("Publisher") as string,
                    InstallDir = entry.GetValue("InstallLocation") as string,
                    Exe = exe,
                    IconPath = PathUtil.IconFileFromSpec(icon),
                    SourceId = id,
                });
            }
        }
        return apps;
    }
}
