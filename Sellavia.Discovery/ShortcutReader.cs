/*
 * Walks every .lnk under the Programs folder of the common and the current user's Start menu,
 * subfolders included, and resolves each through the WScript.Shell COM object. It returns one
 * RawApp per shortcut that NotAnApp lets through. The list is built eagerly, so a COM or file
 * error is thrown by the call itself; off Windows it throws before touching anything.
 */
namespace Sellavia.Discovery;

/// <summary>Start-menu shortcuts of all users and this user: name, target exe, arguments, icon.</summary>
internal static class ShortcutReader
{
    public static IEnumerable<RawApp> Read()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("shortcuts are read through the Windows shell");
        // WScript.Shell resolves a .lnk to its target, arguments and icon
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", throwOnError: true)!)!;
        var menus = new[] { Environment.SpecialFolder.CommonStartMenu, Environment.SpecialFolder.StartMenu }
            .Select(f => Path.Combine(Environment.GetFolderPath(f), "Programs")).Where(Directory.Exists);
        var apps = new List<RawApp>();
        foreach (var link in menus.SelectMany(m => Directory.EnumerateFiles(m, "*.lnk", SearchOption.AllDirectories)))
        {
            var name = Path.GetFileNameWithoutExtension(link);
            var shortcut = shell.CreateShortcut(link);
            string target = shortcut.TargetPath, args = shortcut.Arguments, icon = shortcut.IconLocation;
            if (NotAnApp.ByName(name) || NotAnApp.ByTarget(target) || NotAnApp.ByExe(target)) continue;
            // The name is the shortcut's file name. A target not ending in .exe still yields an
            // entry, with Exe left null, and empty arguments become null.
            apps.Add(new RawApp
            {
                Source = "shortcut",
                Name = name,
                Exe = target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? target : null,
                Args = args.Length > 0 ? args : null,
                IconPath = PathUtil.IconFileFromSpec(icon),
            });
        }
        return apps;
    }
}
