using Microsoft.Win32;

namespace Sellavia.App;

/// <summary>Velopack's install hooks: the app starts at sign-in, so its hotkey is always there.</summary>
internal static class Installation
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "Sellavia";

    public static void OnInstalled()
    {
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        run.SetValue(Name, $"\"{Environment.ProcessPath}\"");
    }

    public static void OnUninstalling()
    {
        using var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        run?.DeleteValue(Name, throwOnMissingValue: false);
    }
}
